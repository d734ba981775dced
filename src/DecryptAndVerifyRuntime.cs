/*
 * Decrypts and checks the signatures of a batch of OpenPGP files for a workflow activity.
 * ExecuteStep resolves the source pattern and optional destination against the current directory,
 * requires both key ring files to exist, and builds one construct holding the evaluated recipient
 * and signer keys. It then lists the matching files through the base class filter, derives each
 * output name, applies the overwrite rules, and calls the OpenPGP client for each file. A failure
 * on one file sets that file's result to false and is reported through Muffle. Per-file outcomes
 * can be gathered into a named dataset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Client;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Data;
using BelveNex.Plugins.Cryptography.Dataset;

using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Resources.Plugins.Cryptography;

using BelveNex.Plugins.Cryptography.Activities.Cryptography;

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
	/// <summary>
	/// Code behind for OpenPGP Xecute Activity.
	/// </summary>
	[ActivityRuntime(Executes = typeof(DecryptAndVerifyActivity))]
	public class DecryptAndVerifyRuntime : CryptographyRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
		{
			DecryptAndVerifyBinder decryptAndVerifyBinder = args.Binder as DecryptAndVerifyBinder;

			try
			{
				DecryptAndVerifyConstruct decryptAndVerifyConstruct = new DecryptAndVerifyConstruct();
				// The source may list several patterns separated by '|'. Only the first entry's
				// folder is checked: "C:\in\*.pgp|D:\x\*.gpg" checks only C:\in.
				string cryptographyInputFiles = decryptAndVerifyBinder.RSource;
				string[] cryptographyInputFilesList = cryptographyInputFiles.Split('|');
				string cryptographyInputPath = Path.GetDirectoryName(cryptographyInputFilesList[0]);
				if (!string.IsNullOrEmpty(cryptographyInputPath))
				{
					if (!Directory.Exists(cryptographyInputPath))
					{
						throw new ActivityException(CryptographyErrors.ErrorFilesNotFound, R.ErrorFilesNotFound);
					}
				}
				else 
				{
					// The whole string is prefixed here, so only its first entry gets the folder:
					// "a.pgp|b.pgp" becomes "<current dir>\a.pgp|b.pgp".
					cryptographyInputFiles = string.Format("{0}\\{1}", Environment.CurrentDirectory, cryptographyInputFiles);
				}

				// The destination is optional. A bare file name is placed in the current
				// directory; otherwise its folder is created before any file is processed.
				string cryptographyOutputFiles = decryptAndVerifyBinder.RDestination;
				if(!string.IsNullOrEmpty(cryptographyOutputFiles))
				{
					string cryptographyOutputPath = Path.GetDirectoryName(cryptographyOutputFiles);
					if (string.IsNullOrEmpty(cryptographyOutputPath))
					{
						cryptographyOutputFiles = string.Format("{0}\\{1}", Environment.CurrentDirectory, cryptographyOutputFiles);
					}
					else
					{
						if (!Directory.Exists(cryptographyOutputPath))
						{
							Directory.CreateDirectory(cryptographyOutputPath);
						}
					}
				}

				// Both key rings are checked before the file list is built, so a missing ring
				// stops the step before any file is touched.
				decryptAndVerifyConstruct.PublicKeyRing = decryptAndVerifyBinder.RPublicKeyRing;
				if (!File.Exists(decryptAndVerifyConstruct.PublicKeyRing))
				{
					throw new ActivityException(CryptographyErrors.ErrorPublicKeyRingFileNotExist, R.ErrorPublicKeyRingFileNotExist, decryptAndVerifyConstruct.PublicKeyRing);
				}
				decryptAndVerifyConstruct.SecretKeyRing = decryptAndVerifyBinder.RSecretKeyRing;
				if (!File.Exists(decryptAndVerifyConstruct.SecretKeyRing))
				{
					throw new ActivityException(CryptographyErrors.ErrorSecretKeyRingFileNotExist, R.ErrorSecretKeyRingFileNotExist, decryptAndVerifyConstruct.SecretKeyRing);
				}

				// A passphrase of only whitespace is treated as empty.
				string passPhrase = string.Empty;
				if (!string.IsNullOrWhiteSpace(decryptAndVerifyBinder.Passphrase))
					passPhrase = decryptAndVerifyBinder.Passphrase;
				decryptAndVerifyConstruct.Recipients = new List<LegacyKey>();
				StringBuilder recipientsList = new StringBuilder();
				// Recipients with a blank KeyId are skipped. KeyId goes through Evaluate and a
				// stored password through Decrypt. The evaluated IDs are also joined one per line
				// into the Recipient text of every result row.
				foreach (Recipient recipient in decryptAndVerifyBinder.RecipientsCollection)
				{
					if (!string.IsNullOrWhiteSpace(recipient.KeyId))
					{
						string evaluatedData = Evaluate(recipient.KeyId);
						LegacyKey legacyKey = new LegacyKey();
						legacyKey.KeyId = evaluatedData;
						if (!string.IsNullOrEmpty(recipient.Password))
						{
							legacyKey.Password = Decrypt(recipient.Password);
						}
						decryptAndVerifyConstruct.Recipients.Add(legacyKey);
						recipientsList.AppendLine(evaluatedData);
					}
				}

				decryptAndVerifyConstruct.Signers = new List<LegacyKey>();
				// Signers carry only an evaluated KeyId, with no password.
				foreach (Signer signer in decryptAndVerifyBinder.SignersCollection)
				{
					if (!string.IsNullOrWhiteSpace(signer.KeyId))
					{
						string evaluatedData = Evaluate(signer.KeyId);
						LegacyKey legacyKey = new LegacyKey();
						legacyKey.KeyId = evaluatedData;
						decryptAndVerifyConstruct.Signers.Add(legacyKey);
					}
				}

				decryptAndVerifyConstruct.Passphrase = passPhrase;
				decryptAndVerifyConstruct.AutoVerify = decryptAndVerifyBinder.AutoVerify;
				decryptAndVerifyConstruct.UseNewFeatures = decryptAndVerifyBinder.UseNewFeatures;
				decryptAndVerifyConstruct.UseOldPackets = decryptAndVerifyBinder.UseOldPackets;
				decryptAndVerifyConstruct.ExtractTar = decryptAndVerifyBinder.ExtractTARArchive;
				string removeExtension = decryptAndVerifyBinder.RemoveExtension;
				string resultDataset = decryptAndVerifyBinder.ResultDataset;

				// Progress moves from 30 to 40 around the listing, then rises by 1 per file up to
				// a cap of 85. For example, with 60 files it reaches 85 after the 45th file and
				// stays there.
				Progress = 30;
				List<string> filesList = GetFileList(cryptographyInputFiles, decryptAndVerifyBinder);
				int totalCryptographyFiles = filesList.Count;
				Log(R.ActivityRunningCryptographyDecryptAndVerifyTotal, totalCryptographyFiles);
				Progress = 40;

				// The column order here must match the argument order of CreateRow below.
				DataSet resultDataSet = null;
				if (!string.IsNullOrEmpty(resultDataset))
					resultDataSet = new DataSet(new string[] { "Source", "Destination", "Recipient", "Signature", "Validity", "Result", "Error" });
				// One client and one construct serve every file. Only Source and Destination are
				// replaced per file, so the key and option fields set above stay shared.
				OpenPgpClient decryptAndVerifyClient = new OpenPgpClient();
				foreach (string strFileName in filesList)
				{
					// Once the task is aborting, the remaining files are passed over without work.
					// The dataset is still written after the loop.
					if(!IsTaskAborting)
					{
					if (Progress < 85)
					{
						Progress += 1;
					}

					FileConstruct fileConstruct = new FileConstruct();
					// Result starts true. CheckFileOptions may turn it false, which skips
					// decryption for this file.
					fileConstruct.Result = true;
					fileConstruct.Source = strFileName;
					fileConstruct.Recipient = recipientsList.ToString();
					string tempCryptographyFile = fileConstruct.Source;

					if (!string.IsNullOrEmpty(removeExtension))
					{
						// Removing the extension strips the last one, e.g. "data.txt.pgp" becomes
						// "data.txt"; the output name is built from this.
						tempCryptographyFile = Path.ChangeExtension(tempCryptographyFile, null);
					}

					// Without a destination the file is only decrypted and checked, and no file
					// option applies.
					if (!string.IsNullOrEmpty(cryptographyOutputFiles))
						fileConstruct.Destination = GenerateOutputFileName(
						cryptographyInputFiles, tempCryptographyFile, cryptographyOutputFiles, decryptAndVerifyBinder.PreserveFolderStructure);

					// Destination is null here when no output path was given.
					Log(R.ActivityRunningCryptographyDecryptAndVerify, fileConstruct.Source, fileConstruct.Destination);
					if (!string.IsNullOrEmpty(cryptographyOutputFiles))
						CheckFileOptions(decryptAndVerifyBinder, fileConstruct);

					// A new VerifyDataset is made per file. When the file options block
					// decryption, its row uses whatever this new object holds for Source and
					// Destination.
					VerifyDataset verifyDataset = new VerifyDataset();
					if (fileConstruct.Result)
					{
						decryptAndVerifyConstruct.Source = fileConstruct.Source;
						decryptAndVerifyConstruct.Destination = fileConstruct.Destination;
						try
						{
							verifyDataset = decryptAndVerifyClient.DecryptAndVerify(decryptAndVerifyConstruct);
						}
						catch (Exception ex)
						{
							verifyDataset.Source = fileConstruct.Source;
							verifyDataset.Destination = fileConstruct.Destination;
							fileConstruct.Result = false;
							// A message containing "unexpected end of data", in any letter case,
							// is reported as invalid data. Any other message is wrapped in the
							// general decrypt-and-verify failure text.
							if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.ToLower().Contains("unexpected end of data"))
							{
								fileConstruct.Error = R.ErrorInvalidData;
								this.Muffle(() => { throw new ActivityException(CryptographyErrors.ErrorInvalidData, fileConstruct.Error); });
							}
							else
							{
								fileConstruct.Error = string.Format(R.ErrorDecryptAndVerifyFailed_f, ex.Message);
								this.Muffle(() => { throw new ActivityException(CryptographyErrors.ErrorDecryptAndVerifyFailed, fileConstruct.Error); });
							}
						}

						if (!string.IsNullOrEmpty(cryptographyOutputFiles))
						{
							// This runs whenever the destination file exists, even after a failed
							// decryption. ToggleFileAttribute clears Archive only if it is set.
							if (File.Exists(fileConstruct.Destination))
							{
								if (decryptAndVerifyBinder.ResetArchiveFlag)
								{
									ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);
								}
							}
						}
					}
					if (!string.IsNullOrEmpty(resultDataset))
					{
						resultDataSet.Rows.Add(resultDataSet.CreateRow(verifyDataset.Source, verifyDataset.Destination,
							fileConstruct.Recipient, verifyDataset.Signature, verifyDataset.Validity, fileConstruct.Result, fileConstruct.Error));
					}
				}
				}

				Progress = 85;
				if (!string.IsNullOrEmpty(resultDataset))
				{
					this.CreateDataset(resultDataset, resultDataSet);
				}

				// The empty-list error is raised only after the dataset is written, so an empty
				// result dataset is still created.
				if (totalCryptographyFiles == 0)
				{
					this.Muffle(() => { 
						throw new ActivityException(CryptographyErrors.ErrorFilesNotFound, R.ErrorFilesNotFound); 
					  });
				}

				Progress = 90;
			}
			catch (BelveNexException aex)
			{
				// BelveNex exceptions pass on without change; anything else is wrapped as a
				// generic cryptography failure carrying the original message.
				throw aex;
			}
			catch (Exception ex)
			{
				// Any exception other than a BelveNex one becomes a generic cryptography failure
				// that carries the original message.
				throw new ActivityException(CryptographyErrors.ErrorFailed, R.ErrorCryptographyFailed_f, ex.Message);
			}
		}	
	}
}
