namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// The .NET Framework version an application targets, as TargetFrameworkInfoProvider finds it.
    /// Each AtNN flag is true for that version or a later one.
    /// </summary>
    public class TargetFrameworkInfo
    {
        public string TargetFramework { get; set; }
        public bool At40 { get; set; }
        public bool At45 { get; set; }
        public bool At46 { get; set; }
        public bool At462 { get; set; }
        public bool At47 { get; set; }
        public bool At472 { get; set; }
        public bool At48 { get; set; }
    }
}
