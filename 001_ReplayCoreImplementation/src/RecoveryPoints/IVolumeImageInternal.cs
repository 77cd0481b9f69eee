namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Core.Contracts.Repositories.FileAbstraction;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// Internal view of a volume image that exposes locking, index replacement, deletion and chain
    /// links.
    /// </summary>
    public interface IVolumeImageInternal : IVolumeImage
    {
        /// <summary>
        /// A "volume image deleted" event as a .NET event
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
        event Action<IVolumeImage> Deleted;

        /// <summary>
        /// Gets a "this object uncommitted" event as a .NET event.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uncommited", Justification = "You should by dictionary, really!")]
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
        event Action<IVolumeImage> MarkedUncommited;

        IImplementationDependentVolumeSnapshot VolumeSnapshot { get; }

        DataSourceType DataSourceType { get; }

        /// <summary>
        /// Exposed as a mutable List. ReplaceNextImages is the call for swapping the whole set.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "It should be used internally")]
        List<IVolumeImage> NextImagesList { get; }

        /// <summary>
        /// A requested delete and a completed delete are reported separately, so check both flags.
        /// </summary>
        bool IsDeleted { get; }

        bool IsDeleteRequested { get; }

        /// <summary>
        /// Name intended for log output.
        /// </summary>
        string NameForLog { get; }

        /// <summary>
        /// Every AddLock must be matched by a RemoveLock with exactly the same flags, because
        /// RemoveLock removes only an identical lock. The returned count is the number of live
        /// locks.
        /// </summary>
        int AddLock(VolumeImageLockPurposeFlags volumeImageLockPurposeFlags);

        /// <summary>
        /// Снимает с тома РВ блокировку, выставленную с флагом <paramref name="volumeImageLockPurposeFlags"/>
        /// </summary>
        /// <param name="volumeImageLockPurposeFlags">Информация, снимается точно такая же блокировка, какая была выставлена</param>
        /// <returns>Количество "живых" блокировок</returns>
        int RemoveLock(VolumeImageLockPurposeFlags volumeImageLockPurposeFlags);

        /// <summary>
        /// Must be paired with UnlockAfterIndexReplacing. Call the unlock in a finally block so a
        /// failed replacement does not leave the image locked.
        /// </summary>
        void LockForIndexReplacing();

        void UnlockAfterIndexReplacing();

        /// <summary>
        /// Пытается заменить индекс для точки восстановления
        /// </summary>
        /// <param name="newIndexFileId">Файловый ID нового файла</param>
        /// <returns>Признак успешной замены</returns>
        bool TryReplaceIndexFile(ulong newIndexFileId);

        /// <summary>
        /// Пытается заменить индекс для РВ, ставя задание в очередь асинхронного исполнения
        /// </summary>
        /// <param name="newIndexFileId">Файловый ID нового индекса</param>
        /// <param name="callback">Действие по завершении</param>
        void EnqueueIndexReplacingWithCallback(ulong newIndexFileId, Action<bool> callback);

        /// <summary>
        /// Удаляет файлы, относящиеся к данной точке восстановления, и метаданные
        /// </summary>
        void Delete(CancellationToken cancellationToken = default, bool ignoreExceptions = false);

        /// <summary>
        /// Reads only the named entries. The overload without arguments reads the whole collection.
        /// </summary>
        CustomMetadataDictionary ReadCustomMetadataCollection(ICollection<string> names);

        CustomMetadataDictionary ReadCustomMetadataCollection();

        /// <summary>
        /// Устанавливает предыдущую точку восстановления
        /// Предыдущей считается та точка восстановления, к срезу которой применяются разности
        /// для восстановления среза данной точки восстановления.
        /// </summary>
        /// <param name="previousVolumeImage">Новая предыдущая точка восстановления</param>
        void SetPreviousImage(IVolumeImage previousVolumeImage);

        /// <summary>
        /// Counterpart of SetPreviousImage. It clears the image that differences are applied to.
        /// </summary>
        void ResetPreviousImage();

        /// <summary>
        /// Заменяет список следующих точек восстановления
        /// </summary>
        void ReplaceNextImages(IEnumerable<IVolumeImage> newNextVolumeImages);

        /// <summary>
        /// MarkCommitted and MarkUncommitted set opposite states. MarkUncommitted corresponds to
        /// the MarkedUncommited event above.
        /// </summary>
        void MarkCommitted();

        void MarkUncommitted();

        void DeleteFromRecoveryPoint();

        /// <summary>
        /// Устанавливает ссылки на точки восстановления сразу после того, как экземпляр класса <see cref="IVolumeImage" /> создан.
        /// </summary>
        /// <param name="volumeImages">Коллекция точек восстановления.</param>
        void ResolveRelatives(IEnumerable<IVolumeImage> volumeImages);

        /// <summary>
        /// Links the image to its previous and next images among the loaded ones (keyed by epoch number).
        /// </summary>
        void LoadRelatives(
            Dictionary<ulong, IVolumeImageInternal> volumesDictionary,
            Dictionary<ulong, List<IVolumeImageInternal>> childVolumesDictionary);
    }
}
