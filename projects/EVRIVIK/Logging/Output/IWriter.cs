namespace EVRIVIK.Logging.Output {

    public interface IWriter {
        void Write(WriteRequest req);
        void Flush(bool blocking);   //wait for the write to finish
        /// <summary>
        /// After Close the writer should not be used again; pending writes are finished first.
        /// </summary>
        void Close();                //To be called if the writer object should be destroyed - to finish all pending IO work, stop the thread etc.
    }
}
