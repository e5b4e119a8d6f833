using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.DataAccess;
using WelreRel.Server.DataAccess.ExternalData.DataSources;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;
using WelreRel.Server.DataAccess.Settings;

namespace WelreRel.Server.BusinessAccess.Helpers
{
	/// <summary>
	/// 	This class is used to actually perform upgrading of the database.
	/// 	The upgrade process will use scripts which are found in the following folder:
	/// 	<list type="unordered">
	/// 		<item>
	///             <term>``GetCodeBasePath()/Scripts``</term>
	/// 			<description> These scripts were included at the install</description>
	/// 		</item>
	/// 	</list>
	/// 	All scripts need to have the following pattern: ``*SKDB.sks``.
	/// </summary>
	public sealed class UpgradeHelper
	{
		private const string ScriptPatternLastInFilename = "SKDB";
		private const string ScriptPattern = "*" + ScriptPatternLastInFilename + ".sks";
		/// <summary>
		/// 	This field is used to determine whether the upgrade process has already gone trough its motions or not.
		/// </summary>
		private static bool _upgradeScriptsExecuted;

		/// <summary>
		/// 	This property shows whether there is any upgrade scripts, which has not been run.
		/// </summary>
		/// <value><c>True</c> if this instance has upgrade scripts; otherwise, <c>false</c>.</value>
		public static bool UpgradeScriptsExists
		{
			get
			{
				//pretend this is located in program directory, since the installer packs .SKS scripts there.
				string codeBaseScrpDir = ConfigHelper.GetCodeBasePath() + Path.DirectorySeparatorChar + "Scripts";
				if (!Directory.Exists(codeBaseScrpDir)) return false;
				// Only files ending in the script pattern are counted; any such file makes this
				// true even if its index is already recorded as executed, until one run has set
				// the flag.
				var codeBaseFiles = Directory.GetFiles(codeBaseScrpDir, ScriptPattern);
				// The flag is only set when files are kept after upgrading, so once a run has
				// finished this stays false for the life of the process.
				if (_upgradeScriptsExecuted) return false;
				return codeBaseFiles.Length > 0;
			}
		}

		/// <summary>
		/// 	Executes the upgrade scripts.
		/// </summary>
		/// <returns>
		/// 	Number of the newest upgrade script, which has been executed. Will return -1 if no script has been executed.
		/// </returns>
		public static long ExecuteUpgradeScripts()
		{
			//pretend this is located in program directory, since the installer packs .SKS scripts there.
			string codeBaseScrpDir = ConfigHelper.GetCodeBasePath() + Path.DirectorySeparatorChar + "Scripts";
			if (!Directory.Exists(codeBaseScrpDir)) return -1;
			long lastExecutedScrIndex = GetLastExecutedScript();
			long maxNewScrIndex = -1L;
			var codeBaseFiles = Directory.GetFiles(codeBaseScrpDir, ScriptPattern);
			// Ordinal string order is not numeric order: "10SKDB.sks" sorts before "9SKDB.sks", so
			// with unpadded names script 10 runs and is recorded first and 9 is then skipped as
			// not newer. Indexes must be padded to the same width for the chain to run in
			// sequence.
			foreach (string s in codeBaseFiles.OrderBy(s => s))
			{
				if (s == null) continue;
				var fi = new FileInfo(s);
				// For "0033SKDB.sks" the marker is removed to give "0033.sks", and the text before
				// the extension, "0033", parses to 33. Names that do not parse to a long are
				// silently skipped.
				var tmpString = fi.Name.Replace(ScriptPatternLastInFilename, string.Empty);
				tmpString = tmpString.Substring(0, fi.Name.Replace(ScriptPatternLastInFilename, string.Empty).IndexOf(fi.Extension, StringComparison.Ordinal));
				long scrVal;
				//script runner will only read files following this pattern: int indexSKDB.sks. Where int index is a number which identifies the script in the chain.
				if (long.TryParse(tmpString, out scrVal))
				{
					if ( LogHelper.DebugLogging )
					{
						LogHelper.Logger.LogDebug( "BusinessAccess - System Settings", string.Format( "Parsed {0} to {1}. Last executed was {2}.", 
						                                                                       tmpString, scrVal, lastExecutedScrIndex ) );
					}
					// Only scripts newer than the recorded index run; equal or older ones are
					// skipped, so duplicate indexes run once.
					if (scrVal > lastExecutedScrIndex)
					{
						// The index is recorded before post-actions run, so if a post-action
						// throws, the script is treated as done and its post-action will not be
						// retried on the next start.
						if (ScriptRequiresPreAction(scrVal)) PerformPreScriptActions(scrVal, fi);
						ExecuteUpgradeScript(fi);
						MarkAsExecuted(scrVal);
						//perform any post-script actions.
						if (ScriptRequiresPostAction(scrVal)) PerformPostScriptActions(scrVal, fi);
						//set this value so we can return it out.
						maxNewScrIndex = scrVal;
					}
					//Make sure we delete the file afterwards so it won't be run durring the next pass
					//indirectly ensuring whether for duplicates re-runs of scripts. Will also help keeping the allready executed scripts down.
					if (DeleteFilesAfterUpgrade)
					{
						try
						{
							fi.Delete();
						}
						catch (Exception e_)
						{
							LogHelper.Logger.LogWarning("BusinessAccess - System Settings", string.Format("Failed to delete file {0} after upgrade. " + LogHelper.BuildExceptionString(e_), fi.Name));
						}
					}
				}
			}
			if (!DeleteFilesAfterUpgrade)
			{
				//don't reexecute this one constantly.
				_upgradeScriptsExecuted = true;
			}
			// Cached entities may hold rows that the scripts have just changed, so the pools are
			// cleared even when nothing ran.
			EntityPool.ClearPools();
			return maxNewScrIndex;
		}

		private static void PerformPostScriptActions(long curScriptIndex, FileInfo fi)
		{
			switch (curScriptIndex)
			{
				// Each post-action reads rows in the pre-upgrade layout and must run right after
				// its own script has changed the schema; scripts 33 and 35 must stay in sync with
				// ScriptRequiresPostAction.
				case 33:
					PerformDataSourceUpgradeForScriptFile33();
					break;
				case 35:
					PerformDataSourceUpgradeForScriptFile35();
					break;
			}
		}

		private static void PerformPreScriptActions(long curScriptIndex, FileInfo fi)
		{
			
		}

		private static bool ScriptRequiresPostAction(long curScriptIndex)
		{
			if (
				curScriptIndex == 33
				|| curScriptIndex == 35
			) return true;
			return false;
		}
		private static bool ScriptRequiresPreAction(long curScriptIndex)
		{
			return false;
		}

		private static void PerformDataSourceUpgradeForScriptFile33()
		{
			LogHelper.Logger.LogInfo("BusinessAccess - Entity Script Update", "Performing Entity Upgrading for script 33");
			var dsda = new DataSourceDataAccess();
			var ssda = new SystemSettingDataAccess();

			// Each legacy parameter is copied into its new dedicated property and then removed
			// from the parameter store, so it is kept in only one place.
			var dsVals = dsda.GetDataSourcesPreScript33();
			foreach (var ds in dsVals.DataSources)
			{
				var dsEntity = DataCollection.DataSourceAccess.DataSourceEntity.GetEntityFromDataRow(ds);
				var ep = dsEntity.InternalParamStore.Parameters.FirstOrDefault(e => "FailureVal".Equals(e.Name));
				if (ep != null)
				{
					dsEntity.FailureValue = dsEntity.InternalParamStore.GetStringParamValue("FailureVal", null);
					dsEntity.InternalParamStore.Parameters.Remove(ep);
				}

				ep = dsEntity.InternalParamStore.Parameters.FirstOrDefault(e => "EvalMinMax".Equals(e.Name));
				if (ep != null)
				{
					dsEntity.EvaluateMinMaxValues = dsEntity.InternalParamStore.GetBoolParamValue("EvalMinMax", false).Value;
					dsEntity.InternalParamStore.Parameters.Remove(ep);
				}

				ep = dsEntity.InternalParamStore.Parameters.FirstOrDefault(e => "MaxDiffBtwTwoReads".Equals(e.Name));
				if (ep != null)
				{
					dsEntity.MaxValueDiffBtwTwoReads = dsEntity.InternalParamStore.GetDecimalParamValue("MaxDiffBtwTwoReads", null);
					dsEntity.InternalParamStore.Parameters.Remove(ep);
				}

				// The system-wide value limit is shared evenly between data sources: a setting of
				// 10000 across 4 sources gives 2500 per source. A value that does not parse falls
				// back to 2000; with integer division, more sources than the setting yields 0.
				var ss = ssda.GetSystemSettings().SystemSettings.FirstOrDefault(s => !s.IsSystemSettingNameNull() && "DataSourceValueStoreMaxCount".Equals(s.SystemSettingName));
				// A missing or empty setting gives every source a count limit of 2000.
				if (ss != null && !ss.IsSystemSettingValueNull() && !string.IsNullOrEmpty(ss.SystemSettingValue))
				{
					dsEntity.StorageLimitType = StorageLimitType.MaxCount;
					try
					{
						dsEntity.StorageLimitData = Convert.ToInt32(int.Parse(ss.SystemSettingValue) / dsVals.DataSources.Count);
					}
					catch (Exception e)
					{
						dsEntity.StorageLimitData = 2000;
						LogHelper.Logger.LogWarning("BusinessAccess - System Settings", e.Message);
					}
				}
				else
				{
					dsEntity.StorageLimitType = StorageLimitType.MaxCount;
					dsEntity.StorageLimitData = 2000;
				}
				//for impersonation we collect the settings in a separate configuration object.
				var impersonation = new ImpersonationConfiguration();
				ep = dsEntity.InternalParamStore.Parameters.FirstOrDefault(e => "Impersonate".Equals(e.Name));
				if (ep != null)
				{
					impersonation.Enabled = dsEntity.InternalParamStore.GetBoolParamValue("Impersonate", false).Value;
					dsEntity.InternalParamStore.Parameters.Remove(ep);
				}
				ep = dsEntity.InternalParamStore.Parameters.FirstOrDefault(e => "ImpersonateDomain".Equals(e.Name));
				if (ep != null)
				{
					impersonation.Domain = dsEntity.InternalParamStore.GetStringParamValue("ImpersonateDomain", null);
					dsEntity.InternalParamStore.Parameters.Remove(ep);
				}
				ep = dsEntity.InternalParamStore.Parameters.FirstOrDefault(e => "ImpersonateUser".Equals(e.Name));
				if (ep != null)
				{
					impersonation.User = dsEntity.InternalParamStore.GetStringParamValue("ImpersonateUser", null);
					dsEntity.InternalParamStore.Parameters.Remove(ep);
				}
				ep = dsEntity.InternalParamStore.Parameters.FirstOrDefault(e => "ImpersonatePass".Equals(e.Name));
				if (ep != null)
				{
					impersonation.Password = dsEntity.InternalParamStore.GetStringParamValue("ImpersonatePass", null);
					dsEntity.InternalParamStore.Parameters.Remove(ep);
				}
				var update = DataCollection.DataSourceAccess.DataSourceEntity.GetDataRowFromEntity(dsEntity);
				dsda.SaveDataSourcePre33(update);
			}
		}

		private static void PerformDataSourceUpgradeForScriptFile35()
		{
			// This logs the number 33 although it runs for script 35.
			LogHelper.Logger.LogInfo("BusinessAccess - Entity Script Update", "Performing Entity Upgrading for script 33");
			var dsvda = new DataSourceValueDataAccess();
			var dsda = new DataSourceDataAccess();
			var dsVals = dsvda.GetDataSourceValuesPreScript35();
			var convertedEntities = new System.Collections.Generic.List<DataSourceValue>();
			foreach (var dsVal in dsVals.DataSourceValues)
			{
				var valEntity = DataCollection.DataSourceAccess.DataSourceValueEntity.GetEntityFromDataRow(dsVal);
				var ep = valEntity.InternalParamStore.Parameters.FirstOrDefault(e => "FaliureValue".Equals(e.Name));
				if (ep != null)
				{
					valEntity.IsFailureValue = valEntity.InternalParamStore.GetBoolParamValue("FaliureValue", false).Value;
					valEntity.InternalParamStore.Parameters.Remove(ep);
				}
				else
				{
					valEntity.IsFailureValue = false;
				}
				ep = valEntity.InternalParamStore.Parameters.FirstOrDefault(e => "DebugInfo".Equals(e.Name));
				if (ep != null)
				{
					valEntity.DebugInfo = valEntity.InternalParamStore.GetStringParamValue("DebugInfo", null);
					valEntity.InternalParamStore.Parameters.Remove(ep);
				}
				ep = valEntity.InternalParamStore.Parameters.FirstOrDefault(e => "AdditionalData".Equals(e.Name));
				if (ep != null)
				{
					valEntity.AdditionalData = valEntity.InternalParamStore.GetStringParamValue("AdditionalData", null);
					valEntity.InternalParamStore.Parameters.Remove(ep);
				}
				// This row is not used; rows are rebuilt from the entities when they are inserted
				// again.
				var update = DataCollection.DataSourceAccess.DataSourceValueEntity.GetDataRowFromEntity(valEntity);
				convertedEntities.Add(valEntity);
			}
			var chunkedReinserts = new System.Collections.Generic.List<System.Collections.Generic.List<DataSourceValue>>();
			var curChunk = new System.Collections.Generic.List<DataSourceValue>();
			for (int i = 0; i < convertedEntities.Count; i++)
			{
				curChunk.Add(convertedEntities[i]);
				// Rows are inserted again in batches of 500, so 1234 values make chunks of 500,
				// 500 and 234.
				if (curChunk.Count == 500)
				{
					//end chunk.
					chunkedReinserts.Add(curChunk);
					curChunk = new System.Collections.Generic.List<DataSourceValue>();
				}
			}
			if (curChunk.Count > 0)
			{
				//add final chunk if something remains.
				chunkedReinserts.Add(curChunk);
			}
			LogHelper.Logger.LogStatus("BusinessAccess - Entity Script Update", string.Format("Splitted in {0} chunks.", chunkedReinserts.Count));
			for (int i = 0; i < chunkedReinserts.Count; i++)
			{
				try
				{
					// The capacity is only an initial size estimate of 60 characters per row.
					var sb = new StringBuilder(chunkedReinserts[i].Count * 60);
					sb.Append(dsvda.CreateInsertStringPrefix());
					for (int j = 0; j < chunkedReinserts[i].Count; j++)
					{
						// An ID of -1 marks each value as new so it is inserted rather than
						// updated.
						chunkedReinserts[i][j].ID = -1;
						var update = DataCollection.DataSourceAccess.DataSourceValueEntity.GetDataRowFromEntity(chunkedReinserts[i][j]);
						sb.Append(dsvda.CreateInsertStringString(update));
						sb.Append("\r\n");
						if (j < chunkedReinserts[i].Count-1) sb.Append("\r\n" + "UNION" + "\r\n");
					}
					sb.Append(";" + "\r\n");
					var sb2 = new StringBuilder(sb.Length + 120);
					//run each chunk within its own transaction.
					sb2.Append("BEGIN;" + "\r\n");
					// Only the first chunk's script empties the whole table, so later chunks
					// add to the rows inserted by earlier chunks in the same loop.
					if (i == 0) sb2.Append("DELETE FROM " + "DataSourceValues" + ";" + "\r\n");
					sb2.Append(sb);
					sb2.Append("COMMIT;");
					DataObjectFactory.RunScript(sb2.ToString());
				}
				catch (Exception e)
				{
					// On failure the chunk is saved row by row through the data access layer
					// instead of as one batched script.
					LogHelper.Logger.LogWarning("BusinessAccess - Entity Script Update", string.Format("Failed to use fast track reinit. Using alternate route. Error: {0}", LogHelper.BuildExceptionString(e)));
					for (int j = 0; j < chunkedReinserts[i].Count; j++)
					{
						chunkedReinserts[i][j].ID = -1;
						var update = DataCollection.DataSourceAccess.DataSourceValueEntity.GetDataRowFromEntity(chunkedReinserts[i][j]);
						dsvda.SaveDataSourceValue(update);
					}
				}
			}
			LogHelper.Logger.LogStatus("BusinessAccess - Entity Script Update", "Update complete.");
		}

		/// <summary>
		/// 	Included to enable quick change of delete strategy.
		/// 	Constantly FALSE by now, however.
		/// </summary>
		private static bool DeleteFilesAfterUpgrade { get { return false; } }

		/// <summary>
		/// 	This method should do the executional part of the script files.
		/// </summary>
		/// <param name="fi">File containing the script.</param>
		private static void ExecuteUpgradeScript(FileInfo fi)
		{
			// The file is read fully and closed before the script runs, so the file is not held
			// open during the upgrade.
			var sr = new StreamReader(fi.FullName);
			var str = sr.ReadToEnd();
			sr.Dispose();
			sr.Close();
			DataObjectFactory.RunScript(str);
		}

		/// <summary>
		/// 	Marks the current script as done. In this case, we'll be using the systemsettings table for this.
		/// </summary>
		/// <param name="scriptExecuted">Index of the script execuded.</param>
		private static void MarkAsExecuted(long scriptExecuted)
		{
			// Stored with the invariant culture so GetLastExecutedScript can parse it with
			// long.Parse on any locale.
			BusinessInstances.SystemSetting.SaveSystemSettingByNameAndStringValue("ExecutedUpgrScr", scriptExecuted.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// 	Gets the last executed script, if any.
		/// 	In cane of !any, the method will return -1.
		/// </summary>
		/// <returns></returns>
		private static long GetLastExecutedScript()
		{
			var lastExecutedScriptSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("ExecutedUpgrScr");
			// A missing setting means no script has run yet, so every script file is taken as new.
			if (lastExecutedScriptSetting == null) return -1;
			try
			{
				if (lastExecutedScriptSetting.Value is string)
				{
					return long.Parse(lastExecutedScriptSetting.Value.ToString());
				}
				if (lastExecutedScriptSetting.Value is long) return (long) lastExecutedScriptSetting.Value;
				// A value of any other type is treated as nothing executed, which makes every
				// script run again.
				return -1L;
			}
			catch (Exception e)
			{
				// If parsing fails, -1 is returned so that every script runs again from the start.
				var s = "Could not parse last executed script info. Will restart upgrade from scratch. " + WelreRel.Common.Helpers.LogHelper.BuildExceptionString(e);
				LogHelper.Logger.LogError("BusinessAccess - System Settings", s);
				return -1L;
			}
		}
	}
}
