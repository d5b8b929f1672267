namespace EVRIVIK.Logging.Output {
    using System;
    using System.Collections.Specialized;

    //Target log implementation
    //Could be a Mock Log class, a managed implementation, one that wraps around a different logging
    //framework or anything else that can fill the ILog interface and which constructor we know. :)
    //The API will detect it's constructor and return the instruction in how to create this object.
    public interface ILogImplementation {
        /// <summary>
        /// Given a log reference and its constructor parameters, this reports which type to
        /// construct and which constructor signature to use. Nothing is built here; the caller does
        /// the construction.
        /// </summary>
        void ActivationInstructions(string logReference, NameValueCollection mapConstructorParameters,

            /* OUT PARAMS: */
            out Type logClassType, //the Type to initialize

            out Type[] constructorParameters);   // the parameters of its constructor we are supplying
    }

}
