/*
 * Runs a profile without the GUI. It opens an unattended message channel, loads the profile,
 * rejects it if definition validation reports errors, then drives the engine with an
 * ExecutionReport while progress messages go to the channel. The finally block closes the run log,
 * generates its HTML report, disposes the message channel and resets the profile. That cleanup
 * also runs after the early returns for load or validation failures.
 */
using System;

using DaltaLio.Engine.Logging;
using DaltaLio.Engine.Documents;

using EVRIVIK;
using EVRIVIK.Logging;
using EVRIVIK.Common;

using DaltaLio.Support;

namespace DaltaLio.Engine.Merge
{
	/// <summary>
	///  This class manages an Unattended run - a run Executed from 
	///  command line as opposed to being controlled by the GUI.
	/// </summary>
	public 
		class UnattendedExecution
	{
		public static void Execute(string strProfileName, string strLoggingLevelAsString)
		{
			ExecutionReport execRepo = null;
			ProfileDocument profile = null;

			LoggingChannel executionMessagesChannel = null;
			try
			{
				// The message channel opens before the profile loads, so load and validation
				// failures have somewhere to be recorded.
				executionMessagesChannel = LogDispenser.CreateChannelForUnattendedRun(strProfileName);

				// NOTE: THIS METHOD MUST FIRST LOAD a document
				// to have OC Document assigned
				executionMessagesChannel.Write(LoggingLevel.Information, "Profile", "Loading " + strProfileName, "");

				LoadResult loadResult = ProfileFactory.Instance.LoadProfile(strProfileName);
				if (loadResult.ReturnType != LoadErrorTypes.Success)
				{
					executionMessagesChannel.Write(LoggingLevel.Error, "Profile", 
						"Profile " + strProfileName + " cannot be loaded successfully", 
						loadResult.ErrorReportToString);

					// Returning here still runs the finally block; no ExecutionReport exists yet,
					// so no report is generated.
					return;
				}

				profile = loadResult.Profile;

				executionMessagesChannel.Write(LoggingLevel.Information, "Profile", "Validating the definition");                              
 
				// Validate
				DaltaLio.Engine.Rules.DefinitionValidate val = profile.Mappings.Definition.Validate();
				// Matches a root ValidationReport marked canContinue='false' or any entry of Error
				// severity; warnings alone do not stop the run.
				string strErrorWarningsKey = 
					@"
                        //ValidationReport[@canContinue='false'] |
                        //ValidationEntry[@severity='Error']
                        ";

				if (val.ValidateXML.SelectNodes(strErrorWarningsKey).Count > 0)
				{
					executionMessagesChannel.Write(LoggingLevel.Error, "Profile", 
                        "Defininition validation failed", 
                        val.Report);
					return;
				}

				execRepo = new ExecutionReport(profile);
				execRepo.Start();

				// convert current logging level for row 
				RowProcessingLoggingContext.Level rowLevel = RowProcessingLoggingContext.Level.Full;
				// An empty level means Full row logging; anything thrown while converting a given
				// value escapes the inner catch and leaves Execute after cleanup.
				if (!strLoggingLevelAsString.IsNullOrEmpty())
				{
					rowLevel = ((ValueAssistant)strLoggingLevelAsString.AssistedStringValue()).ToEnum<RowProcessingLoggingContext.Level>();
				}

				try
				{
					MergeContext context = new MergeContext(RunType.FullRun, -1,
						0, profile, rowLevel);

					using (EngineController engine = new EngineController())
					{
						engine.Init(context);

						executionMessagesChannel.Write(LoggingLevel.Information, "Execution", "Execution begins", "");

						// here we actually do the job
						engine.RunUnattended(execRepo);

						executionMessagesChannel.Write(LoggingLevel.Information, "Execution", "Execution finishes", "");
					}

					executionMessagesChannel.Write(LoggingLevel.Information, "Execution", "Execution complete",
						"See detailed execution log at " + execRepo.ReportFileName);

					// update execution timestamp
					DaltaLio.Engine.Documents.ProfileFactory.Instance.SaveProfileExecutionTime(profile);
				}
				catch (Exception e)
				{
					// Engine errors are logged and swallowed, so the completion message and the
					// execution-time save are skipped, but cleanup still runs.
					Instrumentation.Exception(e, "");
					executionMessagesChannel.Write(LoggingLevel.Exception, "Execution", e.Message, e.ToString());
				}
			}
			finally
			{
				if (execRepo != null)
				{
					// Finish must come before GenerateReport, which does nothing while the run
					// channel is open.
					execRepo.Finish();
					execRepo.GenerateReport();
					execRepo = null;
				}

				if (executionMessagesChannel != null)
				{
					executionMessagesChannel.Dispose();
					executionMessagesChannel = null;
				}

				if (profile != null)
				{
					// The loaded profile is reset whether the run succeeded, threw, or returned
					// early after loading.
					profile.Reset();
					profile = null;
				}
			}
		}
	}
}
