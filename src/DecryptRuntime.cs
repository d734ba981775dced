/*
 * Decrypts every file matched by a source pattern list into a destination folder, picking a back
 * end by the binder's encryption type: an OpenPGP client for Standard and Classic, a native PGP
 * SDK for Advanced and Conventional, and a proprietary client for every other type. ExecuteStep
 * first resolves relative source and destination paths against the current directory and checks
 * key ring files. It then builds the file list and walks it in the chosen back end's loop, moving
 * Progress from 40 toward 85. Each file's outcome is held in a FileConstruct, which becomes a row
 * of an optional result dataset written after the loop. Errors that are not BelveNex exceptions
 * are rewrapped by one catch at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;

using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Client;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Activities.Cryptography;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Data;
using BelveNex.Resources.Plugins.Cryptography;

using BelveNex.Utilities.v10.KeyContainer;

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
    [ActivityRuntime (Executes = typeof(DecryptActivity))]
    public class DecryptRuntime : CryptographyRuntime
    {
        /// <summary>
        /// Each file gets its own row in the result table when a dataset name is set. Any
        /// non-BelveNex exception is wrapped as CryptographyFailed and carries the original
        /// message.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The as cast yields null for any other binder type. The first member access then
            // throws NullReferenceException inside the try, and the last catch reports it as
            // CryptographyFailed.
            DecryptBinder binder = args.Binder as DecryptBinder;

            try
            {
                LegacyEncryptType encryptionType = binder.EncryptionType;
                // A blank or whitespace-only passphrase becomes an empty string, so every client
                // below receives a non-null passphrase.
                string passPhrase = !string.IsNullOrWhiteSpace(binder.Passphrase) ? binder.Passphrase : string.Empty;

                string rSource = binder.RSource;

                // Source may hold several patterns joined by '|', and only the first pattern's
                // folder is checked. If that folder part is present but does not exist, the run
                // stops with FilesNotFound before any file is listed.
                string[] sourcePatterns = rSource.Split('|');
                string sourceFolderPath = Path.GetDirectoryName(sourcePatterns[0]);
                if (!string.IsNullOrEmpty(sourceFolderPath))
                {
                    if (!Directory.Exists(sourceFolderPath))
                    {
                        throw new ActivityException(CryptographyErrors.FilesNotFound, R.ErrorFilesNotFound);
                    }
                }
                else
                {
                    // With no folder part, the current directory is prefixed to the source string.
                    // For example, "*.pgp" with a current directory of C:\Data becomes
                    // "C:\Data\*.pgp".
                    rSource = string.Format("{0}\\{1}", Environment.CurrentDirectory, rSource);
                }

                string rDestination = binder.RDestination;
                // Unlike the source, a missing destination folder is created rather than reported.
                // A bare destination name is resolved against the current directory in the same
                // way as the source.
                string destinationFolderPath = Path.GetDirectoryName(rDestination);
                if (string.IsNullOrEmpty(destinationFolderPath))
                {
                    rDestination = string.Format("{0}\\{1}", Environment.CurrentDirectory, rDestination);
                }
                else
                {
                    if (!Directory.Exists(destinationFolderPath))
                    {
                        Directory.CreateDirectory(destinationFolderPath);
                    }
                }
                
                // The key rings stay empty strings for Classic, Conventional and the proprietary
                // types. Only Standard and Advanced read them from the binder, and both files must
                // then exist.
                string publicKeyRing = string.Empty;
                string secretKeyRing = string.Empty;

                if (encryptionType == LegacyEncryptType.Standard || encryptionType == LegacyEncryptType.Advanced )
                {
                    publicKeyRing = binder.RPublicKeyRing;
                    secretKeyRing = binder.RSecretKeyRing;

                    if (!File.Exists(publicKeyRing))
                        throw new ActivityException(CryptographyErrors.PublicKeyRingFileNotExist, R.ErrorPublicKeyRingFileNotExist, publicKeyRing);
                    
                    if (!File.Exists(secretKeyRing))
                        throw new ActivityException(CryptographyErrors.SecretKeyRingFileNotExist, R.ErrorSecretKeyRingFileNotExist, secretKeyRing);
                }

                // On the two PGP paths, removeExtension only acts as a flag to strip the last
                // extension. On the proprietary path its value is also appended to the
                // destination.
                string removeExtension = binder.RemoveExtension;
                string resultDataset = binder.ResultDataset;

                // Progress is 30 while the file list is built and 40 afterwards. Each file then
                // adds one point until 85, so with 60 files the value reaches 85 after the 45th
                // file and holds there.
                Progress = 30;
                List<string> fileList = GetFileList(rSource, binder);
                int nFileCount = fileList.Count;
                Log(R.ActivityRunningCryptographyDecryptTotal, nFileCount);
                Progress = 40;

                // The dataset exists only when a result dataset name is set, and each later
                // Rows.Add and CreateDataset call is guarded by the same check. The column order
                // here must match the argument order of every CreateRow call below.
                DataSet dataRows;
                if (!string.IsNullOrEmpty(resultDataset))
                    dataRows = new DataSet(new[]
					{ 
						"Source",
						"Destination",
						"Recipient",
                        "Result",
						"Error"
					});
                else
                    dataRows = null;

                // Standard and Classic share one DecryptConstruct. Its key rings, passphrase,
                // recipients and option flags are set once, and only Source and Destination change
                // per file.
                if (encryptionType == LegacyEncryptType.Standard || encryptionType == LegacyEncryptType.Classic)
                {
                    DecryptConstruct decryptConstruct = new DecryptConstruct();
                    decryptConstruct.PublicKeyRing = publicKeyRing;
                    decryptConstruct.SecretKeyRing = secretKeyRing;
                    decryptConstruct.Passphrase = passPhrase;
                    decryptConstruct.Recipients = new List<LegacyKey>();
                    StringBuilder recipientKeys = new StringBuilder();
                    // Recipients with a blank KeyId are skipped. Each kept KeyId is passed through
                    // Evaluate, and a stored password goes through Decrypt before it is set on the
                    // key.
                    foreach (Recipient r in binder.RecipientsCollection)
                    {
                        if (!string.IsNullOrWhiteSpace(r.KeyId))
                        {
                            string recipient = Evaluate(r.KeyId);
                            LegacyKey key = new LegacyKey();
                            key.KeyId = recipient;
                            if (!string.IsNullOrEmpty(r.Password))
                                key.Password = Decrypt(r.Password);

                            decryptConstruct.Recipients.Add(key);

                            // Each accepted key id goes on its own line. The combined text is
                            // written as the Recipient of every file's row.
                            recipientKeys.AppendLine(recipient);
                        }
                    }
                    decryptConstruct.UseNewFeatures = binder.UseNewFeatures;
                    decryptConstruct.UseOldPackets = binder.UseOldPackets;
                    decryptConstruct.ExtractTar = binder.ExtractTARArchive;

                    OpenPgpClient client = new OpenPgpClient();
                    foreach (string file in fileList)
                    {
                        // An abort stops the loop between files. Rows already added are kept, and
                        // the dataset is still written after the loop.
                        if (IsTaskAborting)
                            break;

                        if (Progress < 85)
                            Progress++;

                        // Result starts true, so decryption runs unless CheckFileOptions changes
                        // it. Error stays unset on success.
                        FileConstruct fileClearConstruct = new FileConstruct();
                        fileClearConstruct.Result = true;
                        fileClearConstruct.Source = file;
                        fileClearConstruct.Recipient = recipientKeys.ToString();

                        string destFileName = fileClearConstruct.Source;
                        // ChangeExtension with null removes the last extension. For example,
                        // "a.txt.pgp" becomes "a.txt".
                        if (!string.IsNullOrEmpty(removeExtension))
                            destFileName = Path.ChangeExtension(destFileName, null);

                        // GenerateOutputFileName receives the possibly stripped name rather than
                        // the original source, together with the source pattern and the
                        // PreserveFolderStructure setting.
                        fileClearConstruct.Destination = GenerateOutputFileName(
                            rSource,
                            destFileName,
                            rDestination,
                            binder.PreserveFolderStructure);

                        Log(R.ActivityRunningCryptographyDecrypt, fileClearConstruct.Source, fileClearConstruct.Destination);

                        CheckFileOptions(binder, fileClearConstruct);

                        if (fileClearConstruct.Result)
                        {
                            // Because the construct is shared, each file overwrites the previous
                            // Source and Destination before Decrypt is called.
                            decryptConstruct.Source = fileClearConstruct.Source;
                            decryptConstruct.Destination = fileClearConstruct.Destination;

                            try
                            {
                                client.Decrypt(decryptConstruct);
                            }
                            catch (Exception e)
                            {
                                // A truncated input is matched by its message text. It is recorded
                                // as failed and goes through Muffle as InvalidData, and every other
                                // error is rethrown and ends the whole run.
                                if (!string.IsNullOrWhiteSpace(e.Message) && e.Message.ToLower().Contains("unexpected end of data"))
                                {
                                    fileClearConstruct.Result = false;
                                    fileClearConstruct.Error = R.ErrorInvalidData;
                                    Muffle(() =>
                                    {
                                        throw new ActivityException(CryptographyErrors.InvalidData, R.ErrorInvalidData);
                                    });
                                }
                                else
                                {
                                    throw e;
                                }
                            }

                            // The archive attribute step runs only when decryption actually left a
                            // destination file.
                            if (File.Exists(fileClearConstruct.Destination))
                            {
                                if (binder.ResetArchiveFlag)
                                {
                                    ToggleFileAttribute(fileClearConstruct.Destination, FileAttributes.Archive);
                                }
                            }
                        }

                        // A row is added even for files that CheckFileOptions turned away, using
                        // whatever Result and Error the construct holds at that point.
                        if (!string.IsNullOrEmpty(resultDataset))
                            dataRows.Rows.Add(dataRows.CreateRow(
                                                fileClearConstruct.Source,
                                                fileClearConstruct.Destination,
                                                fileClearConstruct.Recipient,
                                                fileClearConstruct.Result,
                                                fileClearConstruct.Error));
                    }
                }
                else if (encryptionType == LegacyEncryptType.Advanced || encryptionType == LegacyEncryptType.Conventional)
                {
                    // A return of 0 from initPGPSDK is treated as the SDK not being installed, and
                    // the run stops before any file is touched.
                    if (PgpClient.initPGPSDK() == 0)
                    {
                        throw new ActivityException(CryptographyErrors.PGPNotInstalled, R.ErrorPGPNotInstalled);
                    }

                    // The finally block calls shutPGPSDK after a successful init whether the loop
                    // completes, breaks on abort or throws on a failing file.
                    try
                    {
                        // This path uses the single Email value as the recipient for every file,
                        // not the recipients collection.
                        string recipient = binder.Email;
                        foreach (string file in fileList)
                        {
                            if (IsTaskAborting)
                                break;

                            if (Progress < 85)
                                Progress++;

                            FileConstruct fileClearConstruct = new FileConstruct();
                            fileClearConstruct.Result = true;
                            fileClearConstruct.Source = file;
                            fileClearConstruct.Recipient = recipient;

                            string destFileName = fileClearConstruct.Source;
                            if (!string.IsNullOrEmpty(removeExtension))
                                destFileName = Path.ChangeExtension(destFileName, null);

                            fileClearConstruct.Destination = GenerateOutputFileName(
                                rSource,
                                destFileName,
                                rDestination,
                                binder.PreserveFolderStructure);

                            Log(R.ActivityRunningCryptographyDecrypt, fileClearConstruct.Source, fileClearConstruct.Destination);

                            CheckFileOptions(binder, fileClearConstruct);

                            if (fileClearConstruct.Result)
                            {
                                // Conventional decryption gets only the passphrase. Success is
                                // judged solely by whether the destination file now exists, and a
                                // missing file ends the whole run with DecryptFailed.
                                if (encryptionType == LegacyEncryptType.Conventional)
                                {
                                    PgpClient.decryptC(fileClearConstruct.Source, fileClearConstruct.Destination, passPhrase);
                                    if (!File.Exists(fileClearConstruct.Destination))
                                    {
                                        // Setting Result and Error before the throw does not reach
                                        // the dataset. The throw skips this file's row and
                                        // CreateDataset, and the outer catch rethrows the
                                        // ActivityException unchanged.
                                        fileClearConstruct.Result = false;
                                        fileClearConstruct.Error = R.ErrorDecryptFailedPass;
                                        throw new ActivityException(CryptographyErrors.DecryptFailed, fileClearConstruct.Error);
                                    }
                                }
                                else
                                {
                                    // Advanced decryption reports failure as a zero return code,
                                    // and the SDK's getError text is put into the message. A
                                    // nonzero code that leaves no output file is reported as
                                    // KeyNotFound instead.
                                    int rcode = PgpClient.decryptP(fileClearConstruct.Source, fileClearConstruct.Destination, recipient, passPhrase, publicKeyRing, secretKeyRing);
                                    if (rcode == 0)
                                    {
                                        fileClearConstruct.Result = false;
                                        fileClearConstruct.Error = string.Format(R.ErrorDecryptFailed_f, PgpClient.getError());
                                        throw new ActivityException(CryptographyErrors.Unexpected, fileClearConstruct.Error);
                                    }

                                    if (!File.Exists(fileClearConstruct.Destination))
                                    {
                                        fileClearConstruct.Result = false;
                                        fileClearConstruct.Error = R.ErrorKeyNotFound;
                                        throw new ActivityException(CryptographyErrors.KeyNotFound, fileClearConstruct.Error);
                                    }
                                }

                                if (File.Exists(fileClearConstruct.Destination))
                                {
                                    if (binder.ResetArchiveFlag)
                                    {
                                        ToggleFileAttribute(fileClearConstruct.Destination, FileAttributes.Archive);
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(resultDataset))
                                dataRows.Rows.Add(dataRows.CreateRow(
                                                    fileClearConstruct.Source,
                                                    fileClearConstruct.Destination,
                                                    fileClearConstruct.Recipient,
                                                    fileClearConstruct.Result,
                                                    fileClearConstruct.Error));
                        }
                    }
                    finally
                    {
                        PgpClient.shutPGPSDK();
                    }
                }
                else
                {
                    // The proprietary path reads its settings from the binder once. The key
                    // container is checked only for the KeyContainer type.
                    string containerName = binder.KeyContainerName;
                    Algo symmetricAlgorithm = binder.SymmetricAlgorithm;
                    KeyContainerLevel keyContainerLevel = binder.KeyContainerLevel;
                    string privateKeyFile = binder.PrivateKeyFile;

					if (encryptionType == LegacyEncryptType.KeyContainer) 
					{
						// Any level other than LocalMachine maps to the user container level.
						ContainerLevel cLevel = (keyContainerLevel == KeyContainerLevel.LocalMachine) ? ContainerLevel.Machine : ContainerLevel.User;

						if (!ContainerManager.KeyContainerExists(containerName, cLevel)) 
						{
							Muffle (() => {
								throw new ActivityException (CryptographyErrors.ContainerNotExist, R.ErrorKeyContainerNotExist_f, containerName, cLevel); 
							});
						}
					}

                    foreach (string file in fileList)
                    {
                        if (IsTaskAborting)
                            break;

                        if (Progress < 85)
                            Progress++;

                        FileConstruct fileClearConstruct = new FileConstruct();
                        fileClearConstruct.Result = true;
                        fileClearConstruct.Source = file;
                        // The Recipient column shows the container name when one is set, and
                        // otherwise the private key file path.
                        if (!string.IsNullOrEmpty(containerName))
                            fileClearConstruct.Recipient = containerName;
                        else
                            fileClearConstruct.Recipient = privateKeyFile;

                        string destFileName = fileClearConstruct.Source;
                        if (!string.IsNullOrEmpty(removeExtension))
                            destFileName = Path.ChangeExtension(destFileName, null);

                        fileClearConstruct.Destination = GenerateOutputFileName(
                            rSource,
                            destFileName,
                            rDestination,
                            binder.PreserveFolderStructure);

                        // On this path the removeExtension value is appended after the extension
                        // is stripped. For example, "a.enc" with ".txt" becomes "a.txt".
                        if (!string.IsNullOrEmpty(removeExtension))
                        {
                            fileClearConstruct.Destination += removeExtension;
                        }

                        Log(R.ActivityRunningCryptographyDecrypt, fileClearConstruct.Source, fileClearConstruct.Destination);

                        CheckFileOptions(binder, fileClearConstruct);

                        if (fileClearConstruct.Result)
                        {
                            // Proprietary decrypts with the symmetric algorithm and passphrase.
                            // Every other type that reaches this branch decrypts with the private
                            // key file, container name and container level.
                            if (encryptionType == LegacyEncryptType.Proprietary)
                                ProprietaryClient.DecryptPassPhrase(fileClearConstruct.Source, fileClearConstruct.Destination, symmetricAlgorithm, passPhrase);
                            else
                                ProprietaryClient.DecryptKey(fileClearConstruct.Source, fileClearConstruct.Destination, privateKeyFile, containerName, keyContainerLevel);

                            if (File.Exists(fileClearConstruct.Destination))
                            {
                                if (binder.ResetArchiveFlag)
                                {
                                    ToggleFileAttribute(fileClearConstruct.Destination, FileAttributes.Archive);
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(resultDataset))
                            dataRows.Rows.Add(dataRows.CreateRow(
                                                fileClearConstruct.Source,
                                                fileClearConstruct.Destination,
                                                fileClearConstruct.Recipient,
                                                fileClearConstruct.Result,
                                                fileClearConstruct.Error));
                    }
                }

                // Progress is set to 85 whether the loop finished, broke on abort or never ran.
                Progress = 85;

                // The dataset is written before the empty-list check, so a run with no files still
                // produces an empty dataset when a name is set.
                if (!string.IsNullOrEmpty(resultDataset))
                {
                    CreateDataset(resultDataset, dataRows);
                }

                // Zero matched files is raised through Muffle only after the dataset has been
                // written.
                if (nFileCount == 0)
                {
                    Muffle(() =>
                    {
                        throw new ActivityException(CryptographyErrors.FilesNotFound, R.ErrorFilesNotFound);
                    });
                }

                Progress = 90;
            }
            catch (BelveNexException aex)
            {
                // BelveNex exceptions pass through unchanged, so their codes are not replaced by
                // the generic CryptographyFailed.
                throw (aex);
            }
            catch (Exception e)
            {
                // Any other exception keeps only its message, which is placed in a
                // CryptographyFailed ActivityException.
                throw new ActivityException(CryptographyErrors.CryptographyFailed, R.ErrorCryptographyFailed_f, e.Message);
            }
        }
    }
}
