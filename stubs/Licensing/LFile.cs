// Stand-in for the licence-file library, written from the calls in 024 LicenseService.cs.
// It ALWAYS refuses: no licence file ever opens, every check and code fails, nothing is stored.
namespace SKCLNET
{
    public enum SKLFTYPES
    {
        SKL_LFTYPE_LOCAL = 0
    }

    public enum SKTRIGGEREVENTS
    {
        SKL_ET_BEGIN_TRIAL = 1,
        SKL_ET_ACTIVATE_MODE,
        SKL_ET_UPGRADE_PROFESSIONAL,
        SKL_ET_UPGRADE_SERVICE,
        SKL_ET_UPGRADE_CLIENT,
        SKL_ET_BEGIN_EVALUATION,
        SKL_ET_ACTIVATE_SUBSCRIPTION,
        SKL_ET_IRRETRIEVABLE_SUBSCRIPTION,
        SKL_ET_REACTIVATE_SUBSCRIPTION_SKIP_EXTENDING,
        SKL_ET_EXTEND_SUBSCRIPTION,
        SKL_ET_SET_COUNTER
    }

    public class LFile
    {
        public delegate void __Delegate_Trigger(int event_num, int event_data);

        // Never raised: no code is ever accepted.
        public event __Delegate_Trigger Trigger;

        // Settings the caller makes before naming the file; kept, but they open nothing.
        public int CPAlgorithm { get; set; }
        public string CPAlgorithmDrive { get; set; }
        public int CPTolerance { get; set; }
        public string DateFormat { get; set; }
        public int LFOpenFlags { get; set; }
        public string LFPassword { get; set; }
        public bool EZTrial { get; set; }
        public bool UseEZTrigger { get; set; }
        public bool UseLastUsedTime { get; set; }
        public int TCSeed { get; set; }
        public int TCRegKey2Seed { get; set; }
        public SKLFTYPES LFType { get; set; }
        public string LFName { get; set; }
        public string ExpireMode { get; set; } = "";
        public string ExpireDateSoft { get; set; } = "";

        // The file never opens, so it is neither a trial nor in date.
        public bool IsLFOpen { get { return false; } }
        public bool IsDemo { get { return false; } }
        public bool IsExpired { get { return true; } }
        public int CPCompNo { get { return 0; } }
        public int TCSessionCode { get { return 0; } }

        public string GetUserString(int index) { return ""; }
        public void SetUserString(int index, string value) { }
        public int GetUserNumber(int index) { return 0; }
        public void SetUserNumber(int index, int value) { }

        // 0: this machine is not the one the file was activated on.
        public int CPCheck(int options) { return 0; }
        public void CPDelete(int index) { }
        public void CPAdd(int algorithm, int options) { }

        // 0: the registration code is refused; no trigger event runs.
        public int TCode(int reg1, int reg2, int session, int flags, ref int registeredDays)
        {
            registeredDays = -1;
            return 0;
        }
    }
}
