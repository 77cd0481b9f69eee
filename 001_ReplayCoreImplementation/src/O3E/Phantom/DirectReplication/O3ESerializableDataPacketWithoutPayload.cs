namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Хранит все, что касается пакета данных, за исключением данных
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Never")]
    public struct O3ESerializableDataPacketWithoutPayload
    {
        /// <summary>
        /// Заголовок сообщения
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
        public RpcMessageHeader MessageHeader;

        /// <summary>
        /// Хеш-код данных
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
        public RpcHashValue MessageHashValue;

        /// <summary>
        /// Локальная конечная точка соединения
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
        public SerializableIpEndPoint LocalEndPoint;

        /// <summary>
        /// Удаленная конечная точка соединения
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
        public SerializableIpEndPoint RemoteEndPoint;

        /// <summary>
        /// ID соединения
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
        public Guid ConnectionId;

        /// <summary>
        /// Тип сервера
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
        public O3EServerType ServerType;

        /// <summary>
        /// Запрос на закрытие соединения
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
        public bool CloseConnectionRequest;
    }
}
