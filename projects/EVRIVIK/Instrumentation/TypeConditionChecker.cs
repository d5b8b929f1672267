namespace EVRIVIK.Instrumentation {
    using System;

    //"public" delegate for checking types
    public delegate bool TypeConditionChecker(Type t);
}
