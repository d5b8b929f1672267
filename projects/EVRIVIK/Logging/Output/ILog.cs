namespace EVRIVIK.Logging.Output {
    using System;
    using EVRIVIK.Logging;

    //Denotes the interface that all log classes MUST provide.
    //Different logging middleware may want different additional info.
    //The main part of managed logging design is that all those different
    //log classes are interchangeable. All log classes merely need to implement this interface
    public interface ILog {
        /// <summary>
        /// The channel decides which levels are written and which are discarded.
        /// </summary>
        LoggingChannel Channel { get; set; }  //Store a channel where it was constructed at

        //Implementation must ensure that Start is a no-op if already started and "Stop" is a no-op
        //if not running (because that's how Finalizers usually work..)

        void Start();

        /// <summary>
        /// Start must do nothing if the log is already running, and Stop must do nothing if it is
        /// not, so that both can be called repeatedly or from finalizers.
        /// </summary>
        void Stop();

        ////////////////////////    -- All public writing methods go here -- ///////////////////
        //Level indicates a LoggingLevel that this message is added at.
        //Depending on LoggingChannel, some messages will be logged, other will be discarded.

        //Simple message
        void Write(string strLine);
        /// <summary>
        /// The overloads without a level and those with a level come in pairs; each overload with a
        /// level lets the channel filter the message.
        /// </summary>
        void Write(LoggingLevel level, string strLine);

        //Single object to Log.
        void Write(object oLine, string strCategory);

        void Write(LoggingLevel level, object oLine, string strCategory);

        //different variants of "details-based" Write
        void Write(string type, string subject, string body);
        void Write(LoggingLevel level, string type, string subject, string body);

        void Write(string type, string subject, string body, string tag);
        /// <summary>
        /// A tag lets callers mark a message with extra identifying text.
        /// </summary>
        void Write(LoggingLevel level, string type, string subject, string body, string tag);

        void Write(string type, string subject, string body, DetailsFlags flags);
        void Write(LoggingLevel level, string type, string subject, string body, DetailsFlags flags);

        void Write(string type, string subject, string body, string tag, DetailsFlags flags);
        /// <summary>
        /// The most complete overload takes a level, the message details, a tag and flags.
        /// </summary>
        void Write(LoggingLevel level, string type, string subject, string body, string tag, DetailsFlags flags);

        //Flushes all queued messages, downstream even to the output stream.
        void Flush(bool blocking);
        //----end of public logging methods---
        bool IsRunning { get; }
    }
}
