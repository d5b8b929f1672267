/*
 * Loads a product's local license file and works out the current license mode, then applies
 * activation codes that change that mode and its expiry. The service is one WCF instance, so
 * `m_LF` and `m_LicenseInfo` are shared by every call. `Connect` must succeed first because it is
 * what sets them. `Open` then sorts the file into evaluation, trial, subscription or permanent
 * mode and falls back to a fresh trial when a check fails. The activation calls end in
 * `RequestManualActivation`, where `TCode` raises `Trigger` events that `m_LF_Trigger` handles to
 * rewrite mode, expiry and copy protection.
 */
using System;
using System.IO;
using System.Linq;
using SKCLNET;
using System.ServiceModel;
using System.Runtime.Serialization;
using EVRIVIK.IO;
using EVRIVIK.Common;
using ConSoft.SOLOServer.Components.ClientServices;

namespace DaltaLio.Support.LS
{
    /// <summary>
    /// With a single instance context, state set by `Connect` stays in place for later `Open` and
    /// activation calls from any client.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LicenseService : IContext, IActivation
    {
        /// <summary>
        /// This is the default search folder (the parent directory). `Connect` replaces it when it
        /// is given a non-empty location, and the new value is kept for later calls.
        /// </summary>
        public String m_LicenseFileLocation = FileUtils.NormalizePath("..");
        /// <summary>
        /// Passed to `LFile` as `LFPassword` in `Connect` before the file name is assigned.
        /// </summary>
        private readonly String LIC_PWD = "LICENSE_FILE_PASSWORD";

        /// <summary>
        /// A sentinel that `Activate` replaces with the current mode before the `mode &lt;= 0`
        /// check, so callers can extend expiry without changing the mode.
        /// </summary>
        private const int MODE_KEEPCURRENT = -999;

        // License value indexes
        private const int LIC_TRIAL = 10;
        /// <summary>
        /// The `LIC_NUM_*` indexes are used with `Get`/`SetUserNumber` and the `LIC_STR_*` indexes
        /// with `Get`/`SetUserString`.
        /// </summary>
        private const int LIC_NUM_EXPIRATIONDAYS = 1;
        private const int LIC_NUM_SOLOPRODID = 3;
        /// <summary>
        /// The version slot holds the license mode. `BeginTrial` writes 0 there and
        /// `BeginEvaluation` writes 999; any other value is cast to `LicenseMode` in `Open`.
        /// </summary>
        private const int LIC_NUM_VERSION = 4;
        /// <summary>
        /// Holds the `TCSessionCode` between preparing and applying an activation. A value of 0
        /// means no session is pending.
        /// </summary>
        private const int LIC_NUM_SESSIONID = 5;
        private const int LIC_STR_DEV = 1;
        private const int LIC_STR_LICENSEID = 2;
        private const int LIC_STR_LICENSEPWD = 3;
        private const int LIC_STR_PRODUCTID = 4;
        private const int LIC_STR_PRODUCT = 5;

        /// <summary>
        /// These flags are reset before each `TCode` call, may be set by trigger handlers during
        /// it, and are read afterwards to reject the codes.
        /// </summary>
        private bool _bInvalidUgradeOption;
        private bool _bInvalidRenewOption;

        public LicenseInfo m_LicenseInfo;
        public LFile m_LF;
        /// <summary>
        /// The same delegate instance is kept so that `-=` after `TCode` removes exactly the
        /// handler that was added.
        /// </summary>
        private LFile.__Delegate_Trigger m_triggerHandler; // keeper for the trigger so we can unset

        /// <summary>
        /// Copies the identity strings and the SOLO product ID from the file into `m_LicenseInfo`.
        /// It runs after `Open` and after each activation, so callers see what the file now holds.
        /// </summary>
        private void FillLicenseInfo()
        {
            m_LicenseInfo.LicenseID = m_LF.GetUserString(LIC_STR_LICENSEID);
            m_LicenseInfo.LicensePassword = m_LF.GetUserString(LIC_STR_LICENSEPWD);
            m_LicenseInfo.LicenseProductID = m_LF.GetUserString(LIC_STR_PRODUCTID);
            m_LicenseInfo.LicenseProduct = m_LF.GetUserString(LIC_STR_PRODUCT);

            m_LicenseInfo.SOLOServerProductID = m_LF.GetUserNumber(LIC_NUM_SOLOPRODID);
        }

        public ConnectReturn Connect(LicenseInfo currentLI, String location)
        {
            ConnectReturn retVal = new ConnectReturn();
            try
            {
                if (location.IsNotEmpty())
                {
                    m_LicenseFileLocation = location;
                }

                // For ProductID `ABC`, `OM.ABC.DEV.LF` is tried first and `OM.ABC.OEM.LF` second.
                string strOEMLicenseFile = string.Format("OM.{0}.OEM.LF", currentLI.ProductID);
                string strDevLicenseFile = string.Format("OM.{0}.DEV.LF", currentLI.ProductID);

                string fileName = Path.Combine(m_LicenseFileLocation, strDevLicenseFile);
                if (!File.Exists(fileName))
                {
                    fileName = Path.Combine(m_LicenseFileLocation, strOEMLicenseFile);
                }
                // At this point `fileName` is the OEM path. A sibling `.LIC` file, such as
                // `OM.ABC.OEM.LIC`, is copied to the `.LF` name before the final existence test.
                if (!File.Exists(fileName))
                {
                    String licFileName = Path.ChangeExtension(fileName, ".LIC");
                    if (File.Exists(licFileName))
                        BinaryIO.CopyFile(licFileName, fileName);
                }
                if (!File.Exists(fileName))
                    throw new ApplicationException("License file is not found");

                // Every setting is made before `LFName` is assigned, and `IsLFOpen` is tested
                // straight after that assignment with no other open step.
                LFile lf = new LFile();
                lf.CPAlgorithm = 65536;
                lf.CPAlgorithmDrive = "0";
                lf.CPTolerance = 20;
                lf.DateFormat = "M/d/yyyy";
                lf.LFOpenFlags = 0;
                lf.LFPassword = LIC_PWD;
                lf.EZTrial = false;
                lf.UseEZTrigger = false;
                lf.UseLastUsedTime = true;
                lf.TCSeed = currentLI.Seed;
                lf.TCRegKey2Seed = 100;
                lf.LFType = SKLFTYPES.SKL_LFTYPE_LOCAL;
                lf.LFName = fileName;

                if (!lf.IsLFOpen)
                    throw new ApplicationException("License file is corrupted.");

                // Rejects a file whose stored product ID differs from the requesting product.
                if (lf.GetUserString(LIC_STR_PRODUCTID) != currentLI.ProductID)
                    throw new ApplicationException("Using license file from a different product is not allowed.");

                // The fields are assigned only after every check passes, so a failed `Connect`
                // leaves the previous file and info in place.
                m_LF = lf;
                m_LicenseInfo = currentLI;
                retVal.Success = true;
            }
            catch (Exception ex)
            {
                // Failures are reported through `ErrorMessage` instead of being thrown to the
                // caller.
                Instrumentation.Exception(ex, "");
                retVal.Success = false;
                retVal.ErrorMessage = ex.Message;
            }
            return retVal;
        }

        public LicenseInfo GetLicenseInfo()
        {
            return m_LicenseInfo;
        }

        /// <summary>
        /// `Open` requires a successful `Connect`. It decides the mode and may rewrite the file
        /// through `BeginTrial`. `Success` is true only when no message was produced, or when a
        /// subscription renewal succeeded.
        /// </summary>
        public OpenReturn Open()
        {
            OpenReturn retVal = new OpenReturn();
            try
            {
                if (m_LF.IsDemo)
                {
                    if (!m_LF.IsExpired)
                    {
                        m_LicenseInfo.Mode = LicenseMode.Trial;
                        try
                        {
                            // The soft expiry date is parsed with the file's own format
                            // (`M/d/yyyy`) in en-US. If parsing fails, a fresh 10-day trial is
                            // started instead.
                            m_LicenseInfo.Expiration = DateTime.ParseExact(m_LF.ExpireDateSoft, m_LF.DateFormat, new System.Globalization.CultureInfo("en-US"));
                            // A version value of 999 marks an evaluation rather than an ordinary
                            // trial.
                            if (m_LF.GetUserNumber(LIC_NUM_VERSION) == 999)
                            {
                                //evaluation
                                m_LicenseInfo.Mode = LicenseMode.Evaluation;
                            }
                        }
                        catch (Exception ex)
                        {
                            Instrumentation.Exception(ex, "");
                            BeginTrial();
                        }
                    }
                    else
                    {
                        // An expired evaluation is turned into a new trial. An expired plain trial
                        // is left as it is, and only a message is returned.
                        if (m_LF.GetUserNumber(LIC_NUM_VERSION) == 999)
                        {
                            BeginTrial(); //start trial
                            retVal.ErrorMessage = "Evaluation period has expired.  You will continue in trial mode.";
                        }
                        else
                        {
                            retVal.ErrorMessage = "Your trial period has expired.  You will continue in unlicensed mode.";
                        }
                    }
                }
                else
                {
                    // `"P"` marks a subscription. If it has expired, the code attempts online
                    // renewal with the license ID and password stored in the file.
                    if (m_LF.ExpireMode == "P")
                    {
                        //subscription
                        try
                        {
                            m_LicenseInfo.Expiration = DateTime.ParseExact(m_LF.ExpireDateSoft, m_LF.DateFormat, new System.Globalization.CultureInfo("en-US"));
                            if (m_LF.IsExpired)
                            {
                                //expired
                                //do renewal
                                string error;
                                // The stored license ID string is converted by
                                // `AssistedStringValue` into the int that
                                // `RequestOnlineActivation` expects.
                                if (!RequestOnlineActivation(m_LF.GetUserString(LIC_STR_LICENSEID).AssistedStringValue(), m_LF.GetUserString(LIC_STR_LICENSEPWD), out error))
                                {
                                    BeginTrial(); //start trial
                                    retVal.ErrorMessage = "Your subscription has been expired.  You will continue in trial mode.";
                                }
                                else
                                {
                                    //successful
                                    retVal.Success = true;
                                    retVal.ErrorMessage = "Your license was successfully renewed";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Instrumentation.Exception(ex, "");
                            BeginTrial(); //start trial
                            retVal.ErrorMessage = "License file has invalid subscription information.  You will continue in trial mode.";
                        }
                    }

                    if (!m_LF.IsDemo)
                    {
                        // For a non-demo file the mode comes straight from the version slot. Copy
                        // protection is checked unless the info is in development mode.
                        m_LicenseInfo.Mode = (LicenseMode)m_LF.GetUserNumber(LIC_NUM_VERSION);
                        if (!m_LicenseInfo.DevelopmentMode)
                        {
                            // A `CPCheck(2)` result of 0 is handled as activation on another
                            // machine, and the license falls back to trial.
                            if (m_LF.CPCheck(2) == 0)
                            {
                                BeginTrial(); //start trial
                                retVal.ErrorMessage = "The license file was activated on another machine.  You will continue in trial mode.";
                            }
                        }
                    }
                }

                FillLicenseInfo();
                // A successful renewal has already set `Success` to true while also leaving a
                // message, so the flag stays true.
                if (retVal.ErrorMessage.IsNullOrEmpty())
                    retVal.Success = true;
            }
            catch (Exception ex)
            {
                Instrumentation.Exception(ex, "");
                retVal.Success = false;
                retVal.ErrorMessage = ex.Message;
            }

            return retVal;
        }

        /// <summary>
        /// Stores the license ID and password in the file and returns the session and computer IDs.
        /// On an exception, `Success` keeps its default value.
        /// </summary>
        public PrepareActivationReturn PrepareActivation(int nLicenseID, string strLicensePassword)
        {
            PrepareActivationReturn retVal = new PrepareActivationReturn();
            try
            {
                int nSession, nCompID;
                PrepareActivation(nLicenseID, strLicensePassword, out nSession, out nCompID);
                retVal.Success = true;
                retVal.Session = nSession;
                retVal.CompID = nCompID;

                FillLicenseInfo();
            }
            catch (Exception ex)
            {
                Instrumentation.Exception(ex, "");
                retVal.ErrorMessage = ex.Message;
            }

            return retVal;
        }

        /// <summary>
        /// Applies a pair of registration codes through `RequestManualActivation`.
        /// `FillLicenseInfo` runs even when the codes are rejected.
        /// </summary>
        public ManualActivationReturn ManualActivation(int nReg1, int nReg2)
        {
            ManualActivationReturn retVal = new ManualActivationReturn();
            try
            {
                string error = "";
                retVal.Success = RequestManualActivation(nReg1, nReg2, out error);
                retVal.ErrorMessage = error;

                FillLicenseInfo();
            }
            catch (Exception ex)
            {
                Instrumentation.Exception(ex, "");
                retVal.ErrorMessage = ex.Message;
            }

            return retVal;
        }

        /// <summary>
        /// Obtains codes from SOLO Server and applies them in the same way as `ManualActivation`.
        /// </summary>
        public OnlineActivationReturn OnlineActivation(int nLicenseID, string strLicensePassword)
        {
            OnlineActivationReturn retVal = new OnlineActivationReturn();
            try
            {
                string error = "";
                retVal.Success = RequestOnlineActivation(nLicenseID, strLicensePassword, out error);
                retVal.ErrorMessage = error;

                FillLicenseInfo();
            }
            catch (Exception ex)
            {
                Instrumentation.Exception(ex, "");
                retVal.ErrorMessage = ex.Message;
            }

            return retVal;
        }

        /// <summary>
        /// Starts a new trial from today. For example, if today is the 1st, the expiry becomes the
        /// 11th, because `LIC_TRIAL` is 10 days.
        /// </summary>
        private void BeginTrial()
        {
            m_LicenseInfo.Mode = LicenseMode.Trial;
            m_LicenseInfo.Expiration = DateTime.Today;
            BeginTrial(LIC_TRIAL);
        }

        /// <summary>
        /// Clears copy protection with `CPDelete(-1)`, sets the version to 0 and sets day-based
        /// expiry. The days are added to whatever `Expiration` already holds, so a date 5 days
        /// ahead plus 30 days gives 35 days ahead.
        /// </summary>
        private void BeginTrial(int nDays)
        {
            if (nDays <= 0)
                throw new ApplicationException("Invalid trial period");

            m_LF.CPDelete(-1);
            m_LF.SetUserNumber(LIC_NUM_VERSION, 0);

            m_LF.ExpireMode = "D";
            m_LicenseInfo.Expiration = m_LicenseInfo.Expiration.AddDays(nDays); // for robustnes preserve expiration date. This might not be the same as the current date.
            m_LF.ExpireDateSoft = m_LicenseInfo.Expiration.ToString(m_LF.DateFormat, new System.Globalization.CultureInfo("en-US"));
        }

        /// <summary>
        /// Raises a past expiry to today before calling `BeginTrial`. The version is set to 999
        /// afterwards because `BeginTrial` writes 0.
        /// </summary>
        private void BeginEvaluation(int nDays) //Evaluation Mode
        {
            if (nDays <= 0)
                throw new ApplicationException("Invalid evaluation period");

            m_LicenseInfo.Mode = LicenseMode.Evaluation;
            if (m_LicenseInfo.Expiration < DateTime.Today)
                m_LicenseInfo.Expiration = DateTime.Today; // for robustness, preserve any possible expiration date longer than that.
            BeginTrial(nDays);
            m_LF.SetUserNumber(LIC_NUM_VERSION, 999);
        }

        /// <summary>
        /// Sets the mode and expiry. `days == -1` (the default) makes the license non-expiring,
        /// with `ExpireMode` `"N"`. `days == 0` keeps the current expiry, moved up to today if it
        /// is in the past. `days &gt; 0` adds days, starting from today when the license was a
        /// trial or evaluation. It then rebinds copy protection and stores the mode.
        /// </summary>
        private void Activate(int mode, int days = -1)
        {
            // This is computed before `m_LicenseInfo.Mode` is overwritten below, so it reflects
            // the mode in place before activation.
            bool bTrial = (m_LicenseInfo.Mode == LicenseMode.Trial) || (m_LicenseInfo.Mode == LicenseMode.Evaluation);

            if (mode == MODE_KEEPCURRENT)
                mode = (int)m_LicenseInfo.Mode;

            // A mode of zero or below leaves both the file and the info untouched.
            if (mode <= 0)
            {
                //keep current
                return;
            }

            m_LicenseInfo.Mode = (LicenseMode)mode;
            if (days >= 0)
            {
                // Example: a trial activated with 380 days ends 380 days from today. A paid
                // subscription with 20 days left, given 380 days, ends 400 days ahead.
                if ((days > 0) && bTrial)
                {
                    //reset expiration date
                    m_LicenseInfo.Expiration = DateTime.Today;
                }

                m_LF.ExpireMode = "P";
                if (m_LicenseInfo.Expiration < DateTime.Today)
                {
                    m_LicenseInfo.Expiration = DateTime.Today;
                }
                if (days > 0)
                {
                    m_LicenseInfo.Expiration = m_LicenseInfo.Expiration.AddDays(days);
                }
                m_LF.ExpireDateSoft = m_LicenseInfo.Expiration.ToString(m_LF.DateFormat, new System.Globalization.CultureInfo("en-US"));
            }
            else
            {
                m_LF.ExpireMode = "N";
                m_LF.ExpireDateSoft = "0/0/0";
            }
            // Replaces the existing copy-protection entries with a new one for this machine, so
            // `CPCheck` in `Open` passes here.
            m_LF.CPDelete(0);
            m_LF.CPAdd(4, 0);
            m_LF.SetUserNumber(LIC_NUM_VERSION, mode);
        }

        /// <summary>
        /// Rejects the upgrade while in evaluation (999) or when the current mode is below
        /// `modeApplies`. `Activate` runs only when the requested mode is higher, and with no days
        /// it makes the license non-expiring. For example, with current 2, applies 1 and requested
        /// 3, the mode becomes 3. With requested 1, nothing changes but the result is still true.
        /// </summary>
        private bool Upgrade(int modeApplies, int modeRequested)
        {
            int mode = (int)m_LicenseInfo.Mode; // store in an int, because the custom enumeration can't be compared to numbers

            if (mode == 999)
                return false;

            if (modeApplies > mode)
            {
                return false;
            }

            if (modeRequested > modeApplies)
            {
                Activate(modeRequested);
            }

            return true;
        }

        /// <summary>
        /// `days` follows the `Activate` rules. The trigger handler passes 380, 0 or the event's
        /// own day count.
        /// </summary>
        private void ActivateSubscription(int mode, int days)
        {
            Activate(mode, days);
        }

        /// <summary>
        /// An existing non-zero session is reused, so repeated preparation reports the same session
        /// until `RequestManualActivation` clears it.
        /// </summary>
        private void PrepareActivation(int nLicenseID, string strLicensePassword, out int nSession, out int nCompID)
        {
            m_LF.SetUserString(LIC_STR_LICENSEID, nLicenseID.ToString());
            m_LF.SetUserString(LIC_STR_LICENSEPWD, strLicensePassword);

            //session id
            nSession = m_LF.GetUserNumber(LIC_NUM_SESSIONID);
            if (nSession == 0)
            {
                nSession = m_LF.TCSessionCode;
                m_LF.SetUserNumber(LIC_NUM_SESSIONID, nSession);
            }

            //hd id
            nCompID = m_LF.CPCompNo;
        }

        /// <summary>
        /// Reads the pending session and sets the slot to 0, so a code pair is checked against that
        /// session once. `TCode` fires `Trigger` events that change the file through `m_LF_Trigger`
        /// before the result is examined.
        /// </summary>
        private bool RequestManualActivation(int nReg1, int nReg2, out String strErrorInfo)
        {
            //register regcode
            strErrorInfo = "";

            int nSession = m_LF.GetUserNumber(LIC_NUM_SESSIONID);
            m_LF.SetUserNumber(LIC_NUM_SESSIONID, 0); //reset

            m_triggerHandler = new LFile.__Delegate_Trigger(m_LF_Trigger);
            m_LF.Trigger += m_triggerHandler;
            _bInvalidUgradeOption = false;
            _bInvalidRenewOption = false;
            int result = 0;
            int nRRegisteredDays = 0;
            // `nRRegisteredDays` is filled by `TCode`. A value of -1 is read below as a rejected
            // second code.
            result = m_LF.TCode(nReg1, nReg2, nSession, 0, ref nRRegisteredDays);

            m_LF.Trigger -= m_triggerHandler;

            if (result == 0)
            {
                strErrorInfo = "Invalid registration number 1";
                return false;
            }
            if (nRRegisteredDays == -1)
            {
                strErrorInfo = "Invalid registration number 2";
                return false;
            }
            if (_bInvalidUgradeOption)
            {
                strErrorInfo = "Invalid upgrade option";
                return false;
            }
            if (_bInvalidRenewOption)
            {
                strErrorInfo = "Invalid renew option";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the session slot and takes a new `TCSessionCode`, then sends it with the computer
        /// ID to SOLO Server. The session is written back before the returned codes are applied,
        /// because `RequestManualActivation` reads it from the file. The ID and password are stored
        /// only after the codes are accepted.
        /// </summary>
        public bool RequestOnlineActivation(int nLicenseID, string strLicensePassword, out string error)
        {
            //SOLO Server only
            error = "";

            m_LF.SetUserNumber(LIC_NUM_SESSIONID, 0); //reset
            int nSession = m_LF.TCSessionCode;
            int nCompID = m_LF.CPCompNo;

            try
            {
                ConSoft.SOLOServer.Components.ClientServices.ActivateLicense resVal = new ConSoft.SOLOServer.Components.ClientServices.ActivateLicense(nLicenseID, strLicensePassword, m_LicenseInfo.SOLOServerProductID, nSession, nCompID, 0, false);
                // Any non-zero `ResultCode` stops activation, and the code is included in the
                // error text.
                if (resVal.ResultCode != 0)
                {
                    error = "Activation error " + resVal.ResultCode;
                    return false;
                }

                m_LF.SetUserNumber(LIC_NUM_SESSIONID, nSession);

                if (!RequestManualActivation(resVal.RegCode1, resVal.RegCode2, out error))
                    return false;

                m_LF.SetUserString(LIC_STR_LICENSEID, nLicenseID.ToString());
                m_LF.SetUserString(LIC_STR_LICENSEPWD, strLicensePassword);

                return true;
            }
            catch (Exception ex)
            {
                Instrumentation.Exception(ex, "");
                error = "Online registration failed";
                return false;
            }
        }

        /// <summary>
        /// Handles events raised during `TCode`. `event_data` is a day count for trial and
        /// evaluation events, a mode for activate and upgrade events, and a packed days/mode value
        /// for `SET_COUNTER`.
        /// </summary>
        private void m_LF_Trigger(int event_num, int event_data)
        {
            switch (event_num)
            {
                case (int)SKTRIGGEREVENTS.SKL_ET_BEGIN_TRIAL:
                    BeginTrial(event_data);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_ACTIVATE_MODE:
                    //activate management mode
                    Activate(event_data);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_UPGRADE_PROFESSIONAL:
                    _bInvalidUgradeOption = !Upgrade((int)LicenseMode.Basic, event_data);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_UPGRADE_SERVICE:
                    _bInvalidUgradeOption = !Upgrade((int)LicenseMode.Standard, event_data);
                    break;
                case ((int)SKTRIGGEREVENTS.SKL_ET_UPGRADE_CLIENT):
                    _bInvalidUgradeOption = !Upgrade((int)LicenseMode.Advanced, event_data);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_BEGIN_EVALUATION: //Evaluation Mode
                    BeginEvaluation(event_data);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_ACTIVATE_SUBSCRIPTION:
                case (int)SKTRIGGEREVENTS.SKL_ET_IRRETRIEVABLE_SUBSCRIPTION:
                    // An irretrievable subscription is accepted only when the file is already a
                    // subscription (`"P"`) or the info is in evaluation mode. Otherwise it sets
                    // the renew flag.
                    if ((event_num == (int)SKTRIGGEREVENTS.SKL_ET_IRRETRIEVABLE_SUBSCRIPTION))
                    {
                        if (((m_LF.ExpireMode != "P") && (m_LicenseInfo.EvaluationMode == false)))
                        {
                            _bInvalidRenewOption = true;
                            break;
                        }
                    }
                    // A new subscription runs 380 days from today when coming from trial or
                    // evaluation, or is added to the remaining time otherwise.
                    ActivateSubscription(event_data, 380);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_REACTIVATE_SUBSCRIPTION_SKIP_EXTENDING:
                    // Zero days switches to subscription with the given mode while keeping the
                    // current expiry.
                    ActivateSubscription(event_data, 0);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_EXTEND_SUBSCRIPTION:
                    // Adds `event_data` days while keeping the current mode, but only for an
                    // already activated license.
                    if ((m_LicenseInfo.Mode == LicenseMode.Unlicensed || m_LicenseInfo.Mode == LicenseMode.Evaluation || m_LicenseInfo.Mode == LicenseMode.Trial)) //only activated subscription license can be extended
                    {
                        _bInvalidRenewOption = true;
                        break;
                    }
                    ActivateSubscription(MODE_KEEPCURRENT, event_data);
                    break;
                case (int)SKTRIGGEREVENTS.SKL_ET_SET_COUNTER:
                    // The last digit, times 100, gives the mode and the remaining digits give the
                    // days. For example, 3652 gives 365 days and mode 200, while 3650 gives mode
                    // 0, which becomes `MODE_KEEPCURRENT`.
                    int nDays = event_data / (int)10;
                    int nMode = (event_data % (((int)10)) * ((int)100));
                    if (nMode == 0)
                        nMode = MODE_KEEPCURRENT;
                    if (nMode == 1)
                    {
                        _bInvalidRenewOption = true;
                    }
                    // Keeping the mode is refused while the license is unlicensed, in trial or in
                    // evaluation.
                    if ((nMode == MODE_KEEPCURRENT) && ((m_LicenseInfo.Mode == LicenseMode.Unlicensed || m_LicenseInfo.Mode == LicenseMode.Evaluation || m_LicenseInfo.Mode == LicenseMode.Trial)))
                    {
                        _bInvalidRenewOption = true;
                    }
                    // Zero days is refused unless the file is already a subscription or the info
                    // is in evaluation mode.
                    if (((nDays == 0) && (m_LF.ExpireMode != "P") && (m_LicenseInfo.EvaluationMode == false)))
                    {
                        _bInvalidRenewOption = true;
                    }
                    if (!_bInvalidRenewOption)
                    {
                        ActivateSubscription(nMode, nDays);
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
