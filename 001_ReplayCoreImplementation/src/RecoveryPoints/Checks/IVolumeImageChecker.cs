namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    using System;
    using System.Threading;

    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.Checks;
    using Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting;

    /// <summary>
    /// CheckVolumeImage returns a report, and NullifyAbsentRecordsInVolumeImage takes that report
    /// as input, so run the check first and pass its report on. In CheckVolumeImage the
    /// cancellation token is required, while progressCallback and referenceCounter are optional and
    /// default to null. Chain checking and index dumping start from a single volume image.
    /// </summary>
    public interface IVolumeImageChecker
    {
        /// <summary>
        /// Проверяет точку восстановления тома
        /// </summary>
        /// <param name="volumeImage">[in] Проверяемая точка восстановления тома</param>
        /// <param name="targets">[in] Что проверять</param>
        /// <param name="cancellationToken">[in] Токен, которым можно отменить операцию</param>
        /// <param name="readCheckMode">[in] Режим проверки чтения</param>
        /// <param name="progressCallback">[in] Уведомление о ходе выполнения</param>
        /// <param name="referenceCounter">[in] Счетчик ссылок</param>
        VolumeImageCheckReport CheckVolumeImage(
            IVolumeImage volumeImage,
            ReadCheckTargets targets,
            CancellationToken cancellationToken,
            ReadCheckMode readCheckMode,
            Action<ulong> progressCallback = null,
            ReferenceCounter referenceCounter = null);

        /// <summary>
        /// Проверяет целостность цепочки точек восстановления
        /// </summary>
        /// <param name="volumeImage">[in] Точка восстановления</param>
        void CheckVolumeImagesChain(IVolumeImage volumeImage);

        /// <summary>
        /// Исключает из списка отсутствующих записи тома точки восстановления
        /// </summary>
        void NullifyAbsentRecordsInVolumeImage(IVolumeImage volumeImage, VolumeImageCheckReport volumeImageCheckReport, CancellationToken cancellationToken);

        /// <summary>
        /// Дампит индекс цепочки точек восстановления
        /// </summary>
        /// <param name="volumeImage">Точка восстановления</param>
        /// <param name="fileNameSuffix">Постфикс имени файла, в который производится дамп</param>
        void DumpVolumeImagesChainIndex(IVolumeImage volumeImage, string fileNameSuffix);
    }
}
