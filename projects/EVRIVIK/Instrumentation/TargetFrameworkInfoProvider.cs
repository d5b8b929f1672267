using System;
using System.Reflection;
using System.Runtime.Versioning;
using System.Xml;
using EVRIVIK.Common;
using EVRIVIK.IO;
using EVRIVIK.Reflection;
using Version=EVRIVIK.Reflection.Version;

namespace EVRIVIK.Instrumentation {
  internal class TargetFrameworkInfoProvider : ITargetFrameworkInfoProvider {
    public TargetFrameworkInfo Create() {
      #region Local functions
      // "...,Version=v4.7.2" yields 4.7.2; strings without "Version=v" yield null.
      Version ParseSKU(string skuFormat) {
        if (skuFormat.IsNullOrEmpty()) return null;
        var prv45idx = skuFormat.IndexOf("Version=v");
        if (prv45idx!=-1){
          var version = skuFormat.Substring(prv45idx+"Version=v".Length);
          return new Version(version);
        } else return null;
      }

      Version ParseSDK(string sdkFormat){
        if (sdkFormat.IsNullOrEmpty()) return null;
        // Takes the digits after the first "net"; each character becomes one part, so "net472"
        // gives 4.7.2 and characters past three are ignored.
        var netIdx = sdkFormat.IndexOf("net");
        if (netIdx != -1) {
          var substr = sdkFormat.Substring(netIdx + "net".Length);
          if (substr.Length == 0) return null;
          // assumes unqualified version number is "subversion" format e.g. "46" parses as 4.6
          var res = new string(substr[0],1);
          if (substr.Length > 1){
            res += ".";
            res += new string(substr[1],1);
          } 
          if (substr.Length > 2){
            res += ".";
            res += new string(substr[2],1);
          } 
          return new Version(res);
        } else {
          return null;
        }
      }
      #endregion
      // Returned unchanged when no source yields a version.
      var rc = new TargetFrameworkInfo(){TargetFramework = "Unknown .Net Framework Version"};

      string src = "";
      Version app45x = null;
      Version assm45x = null;
      Version assmK = null;
      Version web = null;

      // AppDomain Version setup (can be used in sandbox mode)
      var tfp_appDomain = AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName;
      // The AppDomain target name wins when present; the other sources are then not consulted.
      if (tfp_appDomain.IsNotEmpty()){
        app45x = ParseSKU(tfp_appDomain);
        src="AppDomain";
      }

      // App simple .config (can be used in most cases)
      if (app45x==null){
        // Processing via HttpRuntime.TargetFramework
        if (ContextInstrumentation.WebAssembly != null){
          // Read by reflection; a missing property leaves the web version unset.
          var aprop = typeof(System.Web.HttpRuntime).GetProperty("TargetFramework",BindingFlags.Static | BindingFlags.Public);
          if (aprop!=null){
            var tf = aprop.GetValue(null,null) as System.Version;
            if (tf != null){
              web = new Version(tf);
            }
          }
        } else {
          // inteligence to deal with incorrectly constructed config files that rely on "Legacy" support
          try{
            // Config file manipulations
            var local_config_xml = TextIO.FromTextFile(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var doc = new XmlDocument();
            doc.LoadXml(local_config_xml);

            var tag = doc.DocumentElement.SelectSingleNode("//startup") as XmlElement;
            if (tag != null){
              // A legacy activation policy short-circuits detection and returns a fixed marker
              // without version flags.
              if ((bool)(ValueAssistant)((XmlElementAssistant)tag)["useLegacyV2RuntimeActivationPolicy"]){
                return new TargetFrameworkInfo(){TargetFramework = "UseLegacyV2RuntimeActivationPolicy"};
              }
              var supportedRuntimeTag = tag.SelectSingleNode("./supportedRuntime") as XmlElement ;
              if (supportedRuntimeTag != null){
                assm45x = ParseSKU((string)(ValueAssistant)((XmlElementAssistant)supportedRuntimeTag)["sku"]);
              }
            }
          }
          catch(Exception){
            // whatever exception we may encounter ... we abandon version-based on-config-trick
            // It will revert to using TargetFramework attribute
          }
          // .Net 4.5 TargetFrameworkAttribute wihich may be SKU or SDK derived
          var attrs = AssemblyAssistant.GetApplicationAssembly().GetCustomAttributes(typeof(TargetFrameworkAttribute), false);
          // In a web application this attribute is never read; only the web version applies.
          if (attrs.IsNotEmpty(false)) {
            var tfa = attrs[0] as TargetFrameworkAttribute;
            var prv45idx = tfa.FrameworkName.IndexOf("Version=v");
            var netIdx = tfa.FrameworkName.IndexOf("net");
            if (prv45idx != -1) {
              var version = tfa.FrameworkName.Substring(prv45idx + "Version=v".Length);
              // The substring above is not used; ParseSKU reparses the full name.
              assmK = ParseSKU(tfa.FrameworkName);
            }
            else if (netIdx != -1) {
              assmK = ParseSDK(tfa.FrameworkName);
            }
            else {
              // An unrecognised name is reported as is, with no version flags set.
              rc.TargetFramework = tfa.FrameworkName;
            }
          }
        }
      }

      var version_found = app45x;
      
      if (version_found ==null && web != null) {
        version_found = web;
        src="HttpRuntime";
      }
      
      if (version_found == null) { // reverse on-config-neatness trick taken into consideration
        if (assmK != null && assm45x != null) {
          // With both config and attribute, the lower of the two wins; e.g. attribute 4.5 and
          // config 4.5.2 gives 4.5.
          if (assmK.BuildIndex < assm45x.BuildIndex) {
            // if the TargetFramework attribute holds the lower version, assume that config has the lower precedence
            // e.g. for 4.5.2 apps that have config as SKU =4.5.2 and the attribute as 4.5 (downgrade)
            version_found = assmK;
            src="TargetFramework";
          }
          else {
            // if the SKU version is lower or the same version, config is considered the ebmient one
            version_found = assm45x;
            src="Startup";
          }
        }
        else {
          // else return whatever was found
          if (assmK != null) {
            version_found = assmK;
            src="TargetFramework";
          }
          else if (assm45x != null) {
            version_found = assm45x;
            src="Startup";
          }
        }
      }

      if (version_found!=null){
        Fill(rc, version_found, src);
      }
      return rc;
    }


    private void Fill(TargetFrameworkInfo tfi, Version version, string src) {
      tfi.TargetFramework = version.Full;
      if (src.IsNotEmpty()){
        tfi.TargetFramework += $" (per {src})";
      }
      // Any detected version counts as at least 4.0.
      tfi.At40 = true;
      // Each flag is a "this version or later" check; 4.6.1 sets At45 and At46 but not At462.
      tfi.At45 = version.CompareTo(new Version("4.5")) >= 0;
      tfi.At46 = version.CompareTo(new Version("4.6")) >= 0;
      tfi.At462 = version.CompareTo(new Version("4.6.2")) >= 0;
      tfi.At47 = version.CompareTo(new Version("4.7")) >= 0;
      tfi.At472 = version.CompareTo(new Version("4.7.2"))>= 0;
      tfi.At48 = version.CompareTo(new Version("4.8")) >= 0;
    }
  }
}
