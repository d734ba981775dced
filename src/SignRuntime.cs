/*
 * Signs the files matched by a source pattern list with the OpenPGP client. It produces either one
 * output per file or, in TAR mode, one output for the whole source. Paths are resolved and checked
 * the same way as for decryption. A single SignConstruct is then filled once with key rings,
 * signers and options and reused for each Sign call. Each output is recorded in a FileConstruct
 * that becomes a row of an optional result dataset, and non-BelveNex errors are rewrapped at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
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

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
    [ActivityRuntime(Executes = typeof(SignActivity))]
    public class SignRuntime : CryptographyRuntime
    {
        /// <summary>
        /// Both key ring files are required here in every mode, and signers always come from the
        /// binder's signer collection.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            SignBinder binder = args.Binder as SignBinder;

            try
            {
                SignConstruct signConstruct = new SignConstruct();

                string rSource = binder.RSource;
                // Only the first '|' pattern's folder is checked. A missing folder stops the run
                // with FilesNotFound, and a pattern without a folder gets the current directory
                // prefixed.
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
                    rSource = string.Format("{0}\\{1}", Environment.CurrentDirectory, rSource);
                }

                string rDestination = binder.RDestination;
                // A missing destination folder is created, and a bare destination name is placed
                // in the current directory.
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

                signConstruct.PublicKeyRing = binder.RPublicKeyRing;
                if (!File.Exists(signConstruct.PublicKeyRing))
                    throw new ActivityException(CryptographyErrors.PublicKeyRingFileNotExist, R.ErrorPublicKeyRingFileNotExist, signConstruct.PublicKeyRing);

                signConstruct.SecretKeyRing = binder.RSecretKeyRing;
                if (!File.Exists(signConstruct.SecretKeyRing))
                    throw new ActivityException(CryptographyErrors.SecretKeyRingFileNotExist, R.ErrorSecretKeyRingFileNotExist, signConstruct.SecretKeyRing);
                
                signConstruct.SignMode = binder.SignType;
                signConstruct.CompressionMode = binder.CompressionAlgorithm;
                signConstruct.HashAlgorithm = binder.HashAlgorithm;
                signConstruct.Signers = new List<LegacyKey>();
                StringBuilder signers = new StringBuilder();
                // Blank signer ids are skipped. Each kept id is evaluated, its stored password is
                // decrypted, and the id is added on its own line to the text stored as every row's
                // Signer.
                foreach (Signer s in binder.SignersCollection)
                {
                    if (!string.IsNullOrWhiteSpace(s.KeyId))
                    {
                        string signer = Evaluate(s.KeyId);
                        LegacyKey key = new LegacyKey();
                        key.KeyId = signer;
                        if (!string.IsNullOrEmpty(s.Password))
                            key.Password = Decrypt(s.Password);

                        signConstruct.Signers.Add(key);

                        signers.AppendLine(signer);
                    }
                }
                signConstruct.UseNewFeatures = binder.UseNewFeatures;
                signConstruct.UseOldPackets = binder.UseOldPackets;
                signConstruct.Armor = binder.Armor;
                signConstruct.SelfExtract = binder.SelfExtractable;
                signConstruct.TARArchive = binder.TAR;
                signConstruct.TextCompatibilityMode = binder.TextCompatibilityMode;

                // AppendExtension is concatenated onto each destination after it is built. For
                // example, "out\a.txt" with ".pgp" becomes "out\a.txt.pgp".
                string appendExtension = binder.AppendExtension;
                string resultDataset = binder.ResultDataset;

                Progress = 30;
                // The TAR branch never sets Source, so on that path the construct carries only
                // this list as its input.
                signConstruct.SourceFiles = GetFileList(rSource, binder);
                int nFileCount = signConstruct.SourceFiles.Count;
                Log(R.ActivityRunningCryptographySignTotal, nFileCount);
                Progress = 40;

                DataSet dataRows;
                if (!string.IsNullOrEmpty(resultDataset))
                    dataRows = new DataSet(new[]
					{ 
						"Source",
						"Destination",
						"Signer",
                        "Result",
						"Error"
					});
                else
                    dataRows = null;

                OpenPgpClient client = new OpenPgpClient();
                // Without TAR, each file is signed separately into its own destination and gets
                // its own row.
                if (!signConstruct.TARArchive)
                {
                    foreach (string f in signConstruct.SourceFiles)
                    {
                        // An abort stops between files, and the rows gathered so far are still
                        // written as the dataset.
                        if (IsTaskAborting)
                            break;

                        if (Progress < 85)
                            Progress++;

                        FileConstruct fileClearConstruct = new FileConstruct();
                        fileClearConstruct.Result = true;
                        fileClearConstruct.Source = f;
                        fileClearConstruct.Signer = signers.ToString();
                        fileClearConstruct.Destination = GenerateOutputFileName(
                            rSource,
                            fileClearConstruct.Source,
                            rDestination,
                            binder.PreserveFolderStructure);

                        if (!string.IsNullOrEmpty(appendExtension))
                        {
                            fileClearConstruct.Destination += appendExtension;
                        }

                        Log(R.ActivityRunningCryptographySign, fileClearConstruct.Source, fileClearConstruct.Destination);

                        CheckFileOptions(binder, fileClearConstruct);

                        if (fileClearConstruct.Result)
                        {
                            // Each file overwrites the shared construct's Source and Destination
                            // before Sign runs.
                            signConstruct.Source = fileClearConstruct.Source;
                            signConstruct.Destination = fileClearConstruct.Destination;

                            // A failure in Sign is not caught per file. It ends the run, and no
                            // row is added for that file.
                            client.Sign(signConstruct);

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
                                                fileClearConstruct.Signer,
                                                fileClearConstruct.Result,
                                                fileClearConstruct.Error));
                    }
                }
                else
                {
                    // In TAR mode one construct stands for the whole run. Its Source is the
                    // resolved pattern string and its Destination is the resolved destination
                    // path, so this branch adds one row.
                    FileConstruct fileClearConstruct = new FileConstruct();
                    fileClearConstruct.Result = true;
                    fileClearConstruct.Source = rSource;
                    fileClearConstruct.Destination = rDestination;
                    fileClearConstruct.Signer = signers.ToString();
                    if (!string.IsNullOrEmpty(appendExtension))
                    {
                        fileClearConstruct.Destination += appendExtension;
                    }

                    Log(R.ActivityRunningCryptographySign, fileClearConstruct.Source, fileClearConstruct.Destination);

                    CheckFileOptions(binder, fileClearConstruct);

                    if (fileClearConstruct.Result)
                    {
                        // Only Destination is set on this path; Source is left unset.
                        signConstruct.Destination = fileClearConstruct.Destination;

                        // Progress jumps to 60 before the single Sign call instead of counting up
                        // per file.
                        Progress = 60;
                        client.Sign(signConstruct);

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
                                            fileClearConstruct.Signer,
                                            fileClearConstruct.Result,
                                            fileClearConstruct.Error));
                }

                Progress = 85;

                // The dataset is written before the empty-list check, so it exists even when no
                // file matched.
                if (!string.IsNullOrEmpty(resultDataset))
                {
                    CreateDataset(resultDataset, dataRows);
                }

                // With no matched files the TAR branch may still have run Sign, and FilesNotFound
                // is then raised through Muffle.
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
