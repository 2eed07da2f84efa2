namespace PelriLin
{
    /// <summary>
    /// One-byte event ids of the wire protocol. Both directions share one numbering; HILO (0x0A) is
    /// also the byte of the server's keep-alive probe.
    /// </summary>
    class ServerEventId
    {
        public const byte IDENT = 1;
        public const byte KEY = 2;
        public const byte NICK = 3;
        public const byte JOIN = 4;
        public const byte PART = 5;
        public const byte NAMES = 6;
        public const byte LEAVE = 7;
        public const byte DISCO = 8;
        public const byte MESSAGE = 9;
        public const byte HILO = 10;
        public const byte PING = 11;
        public const byte NAMESTEST = 12;
        public const byte INFO = 13;
        public const byte MODE = 14;
        public const byte REGISTER = 15;
        public const byte INVITE = 16;
        public const byte KICK = 17;
        public const byte WHOIS = 18;
        public const byte OPER = 19;
        public const byte CONFLICT = 20;
        public const byte PROTOERR = 21;
        public const byte WATCH = 22;
        public const byte UNWATCH = 23;
    }

    /// <summary>
    /// The event ids the server writes to clients, numbered as their ServerEventId namesakes.
    /// </summary>
    class ClientEventId
    {
        public const byte LEAVE = ServerEventId.LEAVE;
        public const byte DISCO = ServerEventId.DISCO;
        public const byte MESSAGE = ServerEventId.MESSAGE;
        public const byte CONFLICT = ServerEventId.CONFLICT;
        public const byte PROTOERR = ServerEventId.PROTOERR;
        public const byte WATCH = ServerEventId.WATCH;
    }
}
