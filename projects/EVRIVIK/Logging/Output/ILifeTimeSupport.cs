namespace EVRIVIK.Logging.Output {
    using EVRIVIK.Configuration;


    //Interface for writers that support file/folder lifetime limits and file size lifetime maximum
    //Others could support file age maximum or limit on the number of files.
    //If limits are violated, the implementation should close and archive the current file using the
    //appropriate archiver (which can be configured separately)

    //The interface will be used by the logger writers to add "files watchers" on targets that support them
    public interface ILifeTimeSupport {
        //Watch the "current output file" and delete old ones.
        void AddLifeTimeWatchers(ConfigurationNode cfgLifeTime);
    } //end of ILifeTimeSupport

}
