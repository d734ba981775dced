/*
 * Encrypts one or more source files for the encrypt activity using one of three engines, chosen by
 * the binder's encryption type: the OpenPGP client, the native PGP SDK, or the proprietary client.
 * It first resolves and checks the source and destination paths and any keyrings, then expands the
 * source into a file list. Each engine loops over that list with the same per-file steps: build an
 * output name, run CheckFileOptions, encrypt, adjust the archive attribute and optionally record a
 * result row. Results go into an optional named dataset, progress climbs from 30 to 90, and
 * failures not already of the BelveNex type are wrapped in a generic cryptography error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using BelveNex.Utilities;
using BelveNex.Utilities.v10;
using BelveNex.Utilities.v10.KeyContainer;
using BelveNex.Plugins;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Client;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Data;
using BelveNex.Resources.Plugins.Cryptography;

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
	/// <summary>
	/// Runtime for cryptography encryption activity.
	/// </summary>
	[ActivityRuntime(Executes = typeof(BelveNex.Plugins.Cryptography.Activities.Cryptography.EncryptActivity))]
	public class EncryptRuntime : CryptographyRuntime
	{
		/// <summary>
		/// The execution of the activity.
		/// </summary>
		/// <param name="args">The bag of params the activity is executed with</param>
		protected override void ExecuteStep(ExecuteArgs args)
		{
			// The cast is outside the try block, so a binder of another type escapes without being
			// wrapped as a cryptography failure.
			EncryptBinder evaluatedBinder = (EncryptBinder)args.Binder;

			try
			{
				LegacyEncryptType encryptionType = evaluatedBinder.EncryptionType;
				// A blank or whitespace-only passphrase is normalised to an empty string.
				String sPassPhrase = !String.IsNullOrWhiteSpace(evaluatedBinder.Passphrase) ? evaluatedBinder.Passphrase : String.Empty;
				String sSource = evaluatedBinder.RSource;
				// The source may list several files separated by '|'; only the first entry is used
				// to decide whether a folder was given.
				String[] sFiles = sSource.Split('|');
				String sFilesFolder = Path.GetDirectoryName(sFiles[0]);
				if (!String.IsNullOrEmpty(sFilesFolder))
				{
					//throw error if folders not exists
					if (!Directory.Exists(sFilesFolder))
					{
						throw new ActivityException(CryptographyErrors.FilesNotFound, R.ErrorFilesNotFound);
					}
				}
				else
				{
					//assume current folder
					//use current execution path
					sSource = String.Format(@"{0}\{1}", Environment.CurrentDirectory, sSource);
				}

				String sDestination = evaluatedBinder.RDestination;
				String sDestinationFolder = Path.GetDirectoryName(sDestination);
				// A destination without a folder part is resolved against the current directory;
				// one with a folder has that folder created if missing.
				if (String.IsNullOrEmpty(sDestinationFolder))
				{
					//relative path
					//use current execution path
					sDestination = String.Format(@"{0}\{1}", Environment.CurrentDirectory, sDestination);
				}
				else
				{
					//create folder if not exists
					if (!Directory.Exists(sDestinationFolder))
					{
						Directory.CreateDirectory(sDestinationFolder);
					}
				}
				// Keyrings stay empty unless the type is OpenPGP or MicrosoftPGP, and for those
				// two both files must exist before any file is processed.
				String sPublicRing = String.Empty;
				String sSecretRing = String.Empty;
				if (encryptionType == LegacyEncryptType.OpenPGP || encryptionType == LegacyEncryptType.MicrosoftPGP)
				{
					sPublicRing = evaluatedBinder.RPublicKeyRing;
					sSecretRing = evaluatedBinder.RSecretKeyRing;
					//throw error if keyring file not exists
					if (!File.Exists(sPublicRing))
					{
						throw new ActivityException(CryptographyErrors.PublicKeyRingFileNotExist, R.ErrorPublicKeyRingFileNotExist, sPublicRing);
					}
					if (!File.Exists(sSecretRing))
					{
						throw new ActivityException(CryptographyErrors.SecretKeyRingFileNotExist, R.ErrorSecretKeyRingFileNotExist, sSecretRing);
					}
				}
				String sAppendExtension = evaluatedBinder.AppendExtension;
				String sResultDS = evaluatedBinder.ResultDataset;
				Boolean bArmor = evaluatedBinder.Armor;
				Boolean bCompress = evaluatedBinder.Compress;
				// Progress is 40 after listing; each processed file then adds one, capped at 85,
				// so three files end at 43.
				Progress = 30;
				//get encryption Files
				List<string> files = GetFileList(sSource, evaluatedBinder);
				Int32 iFilesCount = files.Count;
				Log(R.ActivityRunningCryptographyEncryptTotal, iFilesCount); 
				Progress = 40;
				// The dataset, with its five columns, exists only when a result dataset name is
				// given, and every row add below checks the same name first.
				DataSet dsResult = String.IsNullOrEmpty(sResultDS) ? null : new DataSet(new String[] { "Source", "Destination", "Recipient", "Result", "Error" });
				// The Proprietary type is routed through the OpenPGP client together with OpenPGP.
				if (encryptionType == LegacyEncryptType.OpenPGP || encryptionType == LegacyEncryptType.Proprietary)
				{
					#region OpenPGP
					// OpenPGP
					EncryptConstruct encryptConstruct = new EncryptConstruct();
					encryptConstruct.PublicKeyRing = sPublicRing;
					encryptConstruct.SecretKeyRing = sSecretRing;
					encryptConstruct.Passphrase = sPassPhrase;
					encryptConstruct.CompressionMode = evaluatedBinder.CompressionAlgorithm;
					encryptConstruct.SymmetricKeyAlgorithm = evaluatedBinder.OpenPgpSymmetricAlgorithm;
					encryptConstruct.Recipients = new List<LegacyKey>();
					StringBuilder sbRecipient = new StringBuilder();
					// Recipients with a blank key id are skipped; the others are passed through
					// Evaluate before use.
					foreach (Recipient recipient in evaluatedBinder.RecipientsCollection)
					{
						if (!String.IsNullOrWhiteSpace(recipient.KeyId))
						{
							String evaluatedKey = Evaluate(recipient.KeyId);
							LegacyKey key = new LegacyKey();
							key.KeyId = evaluatedKey;
							encryptConstruct.Recipients.Add(key);
							sbRecipient.AppendLine(evaluatedKey);
						}
					}
					String sRecipients = evaluatedBinder.Email;
					// Email addresses are split on commas and each piece is added as a key id
					// exactly as split, without trimming.
					if (!String.IsNullOrEmpty(sRecipients))
					{
						foreach (String s in sRecipients.Split(','))
						{
							LegacyKey key = new LegacyKey();
							key.KeyId = s;
							encryptConstruct.Recipients.Add(key);
							sbRecipient.AppendLine(s);
						}
					}
					encryptConstruct.UseNewFeatures = evaluatedBinder.UseNewFeatures;
					encryptConstruct.UseOldPackets = evaluatedBinder.UseOldPackets;
					encryptConstruct.Armor = bArmor;
					encryptConstruct.SelfExtract = evaluatedBinder.SelfExtractable;
					encryptConstruct.TARArchive = evaluatedBinder.TAR;
					encryptConstruct.SourceFiles = files;

					//start encryption
					OpenPgpClient openPgpClient = new OpenPgpClient();
					// Without TAR, one construct is reused and its Source and Destination are
					// overwritten for each file before each Encrypt call.
					if (!encryptConstruct.TARArchive)
					{
						//encrypt each file
						foreach (String sInputFilePath in encryptConstruct.SourceFiles)
						{
							// Once the task is aborting, the remaining files are skipped, but the
							// loop still runs to its end.
							if (IsTaskAborting) continue;
							if (Progress < 85) Progress++;
							#region process encryption
							FileConstruct result = new FileConstruct();
							result.Result = true;
							result.Source = sInputFilePath;
							result.Recipient = sbRecipient.ToString();
							// The output name is derived from the full source string, the current
							// file, the destination and the preserve-folder flag.
							result.Destination = GenerateOutputFileName(sSource, result.Source, sDestination, evaluatedBinder.PreserveFolderStructure);
							if (!String.IsNullOrEmpty(sAppendExtension))
							{
								// The extension is appended verbatim, so "out\a.txt" with ".pgp"
								// becomes "out\a.txt.pgp".
								result.Destination += sAppendExtension;
							}
							Log(R.ActivityRunningCryptographyEncrypt, result.Source, result.Destination);
							//add file options checking previous to executing the cryptography actions
							CheckFileOptions(evaluatedBinder, result);
							//doing encription;
							if (result.Result)
							{
								encryptConstruct.Source = result.Source;
								encryptConstruct.Destination = result.Destination;
								openPgpClient.Encrypt(encryptConstruct);
								// The archive attribute is handled only when an output file
								// actually exists.
								if (File.Exists(result.Destination))
								{
									if (evaluatedBinder.ResetArchiveFlag)
									{
										ToggleFileAttribute(result.Destination, FileAttributes.Archive);
									}
								}
							}
							//collect results
							if (!String.IsNullOrEmpty(sResultDS))
							{
								dsResult.Rows.Add(dsResult.CreateRow(result.Source, result.Destination, result.Recipient, result.Result, result.Error));
							}
							#endregion
						}

					}
					else
					{
						// In TAR mode a single Encrypt call is made with the construct holding the
						// whole file list, and one row records the raw source string.
						FileConstruct result = new FileConstruct();
						result.Result = true;
						result.Source = sSource;
						result.Destination = sDestination;
						result.Recipient = sbRecipient.ToString();
						if (!String.IsNullOrEmpty(sAppendExtension))
						{
							result.Destination += sAppendExtension;
						}
						Log(R.ActivityRunningCryptographyEncrypt, result.Source, result.Destination);
						CheckFileOptions(evaluatedBinder, result);
						//doing encription;
						if (result.Result)
						{
							encryptConstruct.Destination = result.Destination;
							Progress = 60;
							openPgpClient.Encrypt(encryptConstruct);
							if (File.Exists(result.Destination))
							{
								if (evaluatedBinder.ResetArchiveFlag)
								{
									ToggleFileAttribute(result.Destination, FileAttributes.Archive);
								}
							}
						}
						//collect results
						if (!String.IsNullOrEmpty(sResultDS))
						{
							dsResult.Rows.Add(dsResult.CreateRow(result.Source, result.Destination, result.Recipient, result.Result, result.Error));
						}
					}
					#endregion
				}
				else if (encryptionType == LegacyEncryptType.MicrosoftPGP || encryptionType == LegacyEncryptType.MicrosoftPGPClassic)
				{
					#region Microsoft PGP
					// Microsoft PGP
					// A zero version from SDK initialization means the toolkit is unavailable, and
					// no file is processed.
					if (PgpClient.initPGPSDK() == 0)
					{
						throw new ActivityException(CryptographyErrors.PGPNotInstalled, R.ErrorPGPNotInstalled);
					}
					// Shutdown sits in finally so the SDK is released even when a file fails; when
					// initialisation returns zero the throw happens before this try, so shutdown
					// is not called.
					try
					{
						String sRecipients = evaluatedBinder.Email;
						int iPgpSymmetricAlgorithm = (int)evaluatedBinder.PgpSymmetricAlgorithm;
						// The native calls take integers, so the armor and compress flags are
						// mapped to 1 or 0.
						int iPGPArmor = -1;
						int iPGPCompress = -1;
						if (bArmor) iPGPArmor = 1;
						else iPGPArmor = 0;
						if (bCompress) iPGPCompress = 1;
						else iPGPCompress = 0;
						foreach (String sInputFilePath in files)
						{
							if (IsTaskAborting) continue;
							if (Progress < 85) Progress++;
							#region Process each file
							FileConstruct result = new FileConstruct();
							result.Result = true;
							result.Source = sInputFilePath;
							result.Recipient = sRecipients;
							result.Destination = GenerateOutputFileName(sSource, result.Source, sDestination, evaluatedBinder.PreserveFolderStructure);
							if (!String.IsNullOrEmpty(sAppendExtension))
							{
								result.Destination += sAppendExtension;
							}
							Log(R.ActivityRunningCryptographyEncrypt, result.Source, result.Destination);
							//add file options checking previous to executing the cryptography actions
							CheckFileOptions(evaluatedBinder, result);
							//doing encription;
							if (result.Result)
							{
								if (encryptionType == LegacyEncryptType.MicrosoftPGPClassic)
								{
									//classic format
									try
									{
										// The classic format uses the passphrase and symmetric
										// algorithm, not recipients or keyrings.
										PgpClient.encryptC(result.Source, result.Destination, sPassPhrase, iPgpSymmetricAlgorithm, iPGPArmor, iPGPCompress);
									}
									catch (Exception ex)
									{
										result.Result = false;
										result.Error = String.Format(R.ErrorEncryptFailed_f, String.Format("{0} : {1}", ex.Message, PgpClient.getError()));
										// Throwing here stops the whole run, so this file's row
										// and those of later files are never added.
										throw new ActivityException(CryptographyErrors.EncryptFailed, result.Error);
									}
								}
								else
								{
									//default format
									Int32 iResult = PgpClient.encryptP(result.Source, result.Destination, sRecipients, sPublicRing, sSecretRing, iPGPArmor, iPGPCompress);
									// A zero return code or a missing output file is the failure
									// signal and is reported as a key lookup failure.
									if (iResult == 0 || !File.Exists(result.Destination))
									{
										result.Result = false;
										result.Error = R.ErrorKeyNotFoundOnly;
										throw new ActivityException(CryptographyErrors.KeyNotFoundOnly, result.Error);
									}
								}
								if (File.Exists(result.Destination))
								{
									if (evaluatedBinder.ResetArchiveFlag)
									{
										ToggleFileAttribute(result.Destination, FileAttributes.Archive);
									}
								}
							}
							//collect results
							if (!String.IsNullOrEmpty(sResultDS))
							{
								dsResult.Rows.Add(dsResult.CreateRow(result.Source, result.Destination, result.Recipient, result.Result, result.Error));
							}
							#endregion
						}
					}
					finally
					{
						PgpClient.shutPGPSDK();
					}
					#endregion
				}
				else
				{
					#region proprietary
					//proprietary
					Algo symmetricAlgorithm = evaluatedBinder.SymmetricAlgorithm;
					KeyContainerLevel containerLevel = evaluatedBinder.KeyContainerLevel;
					String strContainerName = evaluatedBinder.KeyContainerName;
					String strPublicKeyFile = evaluatedBinder.PublicKeyFile;

					if (encryptionType == LegacyEncryptType.ProprietaryKey)
					{
						// The binder's user level maps to the user container; any other level maps
						// to the machine container.
						ContainerLevel cLevel = (containerLevel == KeyContainerLevel.User) ? ContainerLevel.UserContainer : ContainerLevel.MachineContainer;
						//key container
						if (!ContainerManager.KeyContainerExists(strContainerName, cLevel))
						{
							// A missing container is handed to Muffle rather than thrown directly,
							// and the file loop follows.
							Muffle(delegate()
							{
								throw new ActivityException(CryptographyErrors.KeyContainerNotExist, R.ErrorKeyContainerNotExist_f, strContainerName, cLevel);
							});
						}
					}
					foreach (String sInputFilePath in files)
					{
						if (IsTaskAborting) continue;
						if (Progress < 85) Progress++;
						#region Process each file
						FileConstruct result = new FileConstruct();
						result.Result = true;
						result.Source = sInputFilePath;
						// The recipient column shows the container name when set, otherwise the
						// public key file.
						result.Recipient = !String.IsNullOrEmpty(strContainerName) ? strContainerName : strPublicKeyFile;
						result.Destination = GenerateOutputFileName(sSource, result.Source, sDestination, evaluatedBinder.PreserveFolderStructure);
						if (!String.IsNullOrEmpty(sAppendExtension))
						{
							result.Destination += sAppendExtension;
						}
						Log(R.ActivityRunningCryptographyEncrypt, result.Source, result.Destination);
						//add file options checking previous to executing the cryptography actions
						CheckFileOptions(evaluatedBinder, result);
						//doing encription;
						if (result.Result)
						{
							// Only ProprietaryPassPhrase uses the symmetric algorithm and
							// passphrase; any other type reaching this branch encrypts with the
							// public key file or container.
							if (encryptionType == LegacyEncryptType.ProprietaryPassPhrase)
								ProprietaryClient.EncryptPassPhrase(result.Source, result.Destination, symmetricAlgorithm, sPassPhrase);
							else ProprietaryClient.EncryptKey(result.Source, result.Destination, strPublicKeyFile, strContainerName, containerLevel);
							if (File.Exists(result.Destination))
							{
								if (evaluatedBinder.ResetArchiveFlag)
								{
									ToggleFileAttribute(result.Destination, FileAttributes.Archive);
								}
							}
						}
						//collect results
						if (!String.IsNullOrEmpty(sResultDS))
						{
							dsResult.Rows.Add(dsResult.CreateRow(result.Source, result.Destination, result.Recipient, result.Result, result.Error));
						}
						#endregion
					}
					#endregion
				}
				Progress = 85;
				if (!String.IsNullOrEmpty(sResultDS))
				{
					// The dataset is published before the zero-files check, so an empty dataset
					// with its columns is still created when nothing matched.
					CreateDataset(sResultDS, dsResult);
				}
				// An empty file list is passed to Muffle only after all engines have run and
				// results have been stored.
				if (iFilesCount == 0)
				{
					Muffle(delegate()
					{
						throw new ActivityException(CryptographyErrors.FilesNotFound, R.ErrorFilesNotFound);
					});
				}
				Progress = 90;
			}
			catch (BelveNexException ex)
			{
				//throw directly
				throw ex;
			}
			catch (Exception ex)
			{
				// Any other exception becomes a CryptographyFailed activity error that carries
				// only the original message.
				throw new ActivityException(CryptographyErrors.CryptographyFailed, R.ErrorCryptographyFailed_f, ex.Message);
			}
		}
	}
}
