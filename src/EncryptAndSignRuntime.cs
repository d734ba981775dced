/*
 * Runs the encrypt-and-sign activity. It reads settings from the activity's binder, resolves and
 * checks the source, destination and keyring paths, and copies all options into one
 * EncryptAndSignConstruct. Without TAR, each source file gets its own FileConstruct, and the
 * shared construct's Source and Destination are overwritten before each
 * OpenPgpClient.EncryptAndSign call. With TAR, the client is called once for the whole file list.
 * Per-file results can be collected into a six-column result dataset. Progress climbs from 30 to
 * 90, and non-BelveNex exceptions are wrapped as a CryptographyFailed activity error.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Activities.Cryptography;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Client;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Data;
using BelveNex.Plugins.Cryptography.Runtime;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Utilities;
using BelveNex.Resources.Plugins.Cryptography;

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
    /// <summary>
    /// Registers this class as the runtime that executes EncryptAndSignActivity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(EncryptAndSignActivity))]
    public class EncryptAndSignRuntime : CryptographyRuntime
    {
        /// <summary>
        /// Executes the specified args.
        /// </summary>
        /// <param name="args">The args.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as EncryptAndSignBinder;

            try
            {
                var construct = new EncryptAndSignConstruct();

                var source = binder.RSource;
                // The source may hold several entries joined by '|', and only the first entry's
                // directory is checked. For "a.txt|b.txt" the directory is empty, so the whole
                // string becomes "<cwd>\a.txt|b.txt".
                var splitted = source.Split('|');
                string sourcePath = Path.GetDirectoryName(splitted[0]);
                if (!string.IsNullOrEmpty(sourcePath))
                {
                    if (!Directory.Exists(sourcePath))
                        throw new ActivityException(CryptographyErrors.FilesNotFound, R.ErrorFilesNotFound);
                }
                else
                    source = string.Format("{0}\\{1}", Environment.CurrentDirectory, source);

                var destination = binder.RDestination;
                // A bare file name such as "out.pgp" becomes "<cwd>\out.pgp". If the path has a
                // directory, it is created when missing, so it exists before the keyring checks
                // below can fail.
                var destinationPath = Path.GetDirectoryName(destination);
                if (string.IsNullOrEmpty(destinationPath))
                    destination = string.Format("{0}\\{1}", Environment.CurrentDirectory, destination);
                else
                {
                    if (!Directory.Exists(destinationPath))
                        Directory.CreateDirectory(destinationPath);
                }

                // Prepare actual signing parameters, fail early
                construct.PublicKeyRing = binder.RPublicKeyRing;
                if (!File.Exists(construct.PublicKeyRing))
                    throw new ActivityException(CryptographyErrors.PublicKeyRingFileNotFound, R.ErrorPublicKeyRingFileNotExist, construct.PublicKeyRing);

                construct.SecretKeyRing = binder.RSecretKeyRing;
                if (!File.Exists(construct.SecretKeyRing))
                    throw new ActivityException(CryptographyErrors.SecretKeyRingFileNotFound, R.ErrorSecretKeyRingFileNotExist, construct.SecretKeyRing);

                construct.SymmetricKeyAlgorithm = binder.SymmetricAlgorithm;
                construct.HashAlgorithm = binder.HashAlgorithm;
                construct.CompressionMode = binder.CompressionAlgorithm;
                construct.ProtectionLevel = binder.ProtectionLevel;                

                // Null means no passphrase is used. When the passphrase is enabled but blank, it
                // is normalised to an empty string, so the two cases stay distinct.
                var passphrase = string.Empty;
                if (binder.UsePassphrase)
                {
                    passphrase = binder.Passphrase;
                    if (string.IsNullOrEmpty(passphrase))
                        passphrase = string.Empty;
                }
                else passphrase = null;

                construct.Recipients = new List<LegacyKey>();
                var recipients = new StringBuilder();
                // Recipients with a blank KeyId are skipped. Each kept id is stored as returned by
                // Evaluate and also added to a newline-separated list used for logging and the
                // result dataset.
                foreach (var recipient in binder.RecipientsCollection)
                {
                    if (!string.IsNullOrWhiteSpace(recipient.KeyId))
                    {
                        var localKey = Evaluate(recipient.KeyId);

                        var r = new LegacyKey();
                        r.KeyId = localKey;
                        construct.Recipients.Add(r);
                        recipients.AppendLine(localKey);
                    }
                }

                construct.Signers = new List<LegacyKey>();
                var signers = new StringBuilder();
                foreach (var signer in binder.SignersCollection)
                {
                    if (!string.IsNullOrWhiteSpace(signer.KeyId))
                    {
                        var localKey = Evaluate(signer.KeyId);

                        var s = new LegacyKey();
                        s.KeyId = localKey;
                        // The signer password is passed through Decrypt only when it is non-empty;
                        // otherwise the key's Password keeps its default.
                        if (!string.IsNullOrEmpty(signer.Password))
                        {
                            s.Password = Decrypt(signer.Password);
                        }
                        construct.Signers.Add(s);
                        signers.AppendLine(localKey);
                    }
                }

                construct.Passphrase = passphrase;
                // These flags are copied unchanged and apply to every file encrypted with this
                // construct.
                construct.UseNewFeatures = binder.UseNewFeatures;
                construct.UseOldPackets = binder.UseOldPackets;
                construct.Armor = binder.Armor;
                construct.SelfExtract = binder.SelfExtractable;
                construct.TARArchive = binder.TAR;
                construct.TextCompatibilityMode = binder.TextCompatibilityMode;
                construct.InputText = binder.InputText;

                // The extension is appended verbatim, so ".pgp" turns "...\out\a.txt" into
                // "...\out\a.txt.pgp".
                var appendExtension = binder.AppendExtension;
                var resultDataset = binder.ResultDataset;
                
                Progress = 30;
                // GetFileList receives the full source string, including any '|' entries and the
                // cwd prefix. The count is taken before encryption, so it also drives the
                // empty-input check at the end.
                construct.SourceFiles = GetFileList(source, binder);
                var fileCount = construct.SourceFiles.Count;
                Log(R.ActivityRunningCryptographyEncryptAndSignTotal, fileCount);
                Progress = 40;

                DataSet dataSet = null;
                // The column order must match the argument order of the CreateRow calls below.
                if (!string.IsNullOrEmpty(resultDataset))
                    dataSet = new DataSet(new string[] { "Source", "Destination", "Recipient", "Signer", "Result", "Error" });

                OpenPgpClient client = new OpenPgpClient();

                // Without a TAR archive each file is treated separately
                if (!construct.TARArchive)
                {
                    foreach (var file in construct.SourceFiles)
                    {
                        // Once an abort is requested, the remaining files are skipped and get no
                        // dataset row.
                        if (!IsTaskAborting)
                        {
                            // Progress rises by one per file and stops at 85, so with 60 files it
                            // reaches 85 after the 45th file.
                            if (Progress < 85) Progress += 1;
                            var fileConstruct = new FileConstruct();
                            fileConstruct.Result = true;
                            fileConstruct.Source = file;
                            fileConstruct.Signer = signers.ToString();
                            fileConstruct.Recipient = recipients.ToString();
                            // Passing the original source string lets GenerateOutputFileName
                            // relate each file to it when PreserveFolderStructure is set.
                            fileConstruct.Destination = GenerateOutputFileName(source, fileConstruct.Source, destination, binder.PreserveFolderStructure);
                            if (!string.IsNullOrEmpty(appendExtension))
                            {
                                fileConstruct.Destination += appendExtension;
                            }
                            Log(R.ActivityRunningCryptographyEncryptAndSign, fileConstruct.Source, fileConstruct.Destination);
                            // CheckFileOptions can clear Result, and that flag alone decides
                            // whether the file is encrypted below.
                            CheckFileOptions(binder, fileConstruct);

                            // Encrypt only if the file passed verification tests
                            if (fileConstruct.Result)
                            {
                                // Prepare for non-TAR    
                                construct.Source = fileConstruct.Source;
                                // The construct is shared across iterations, so these two fields
                                // must be set before every call; all other settings stay the same.
                                construct.Destination = fileConstruct.Destination;                              
                                client.EncryptAndSign(construct);
                                // The Archive attribute is handled only when the output file
                                // actually exists after encryption.
                                if (File.Exists(fileConstruct.Destination))
                                {
                                    if (binder.ResetArchiveFlag)
                                    {
                                        ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);                                        
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(resultDataset))
                                dataSet.Rows.Add(dataSet.CreateRow(fileConstruct.Source, fileConstruct.Destination, fileConstruct.Recipient, fileConstruct.Signer, fileConstruct.Result, fileConstruct.Error));
                        }
                    }
                }
                else
                {
                    // A single record stands for the whole archive. Its Source is the raw source
                    // string and its Destination is used without GenerateOutputFileName. The
                    // client takes the files from construct.SourceFiles, and construct.Source is
                    // not assigned here.
                    var fileConstruct = new FileConstruct();
                    fileConstruct.Result = true;
                    fileConstruct.Source = source;
                    fileConstruct.Destination = destination;
                    fileConstruct.Signer = signers.ToString();
                    fileConstruct.Recipient = recipients.ToString();
                    if (!string.IsNullOrEmpty(appendExtension))
                    {
                        fileConstruct.Destination += appendExtension;
                    }
                    Log(R.ActivityRunningCryptographyEncryptAndSign, fileConstruct.Source, fileConstruct.Destination);
                    CheckFileOptions(binder, fileConstruct);                    
                    if (fileConstruct.Result)
                    {                        
                        // Prepare for TAR
                        construct.Destination = fileConstruct.Destination;

                        Progress = 60;

                        // Enter encryption function                        
                        client.EncryptAndSign(construct);

                        // Reset archive flag
                        if (File.Exists(fileConstruct.Destination))
                        {
                            if (binder.ResetArchiveFlag)
                            {
                                ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);
                            }
                        }
                    }
                    // The archive produces one dataset row at most, unlike the per-file rows
                    // above.
                    if (!string.IsNullOrEmpty(resultDataset))
                        dataSet.Rows.Add(dataSet.CreateRow(fileConstruct.Source, fileConstruct.Destination, fileConstruct.Recipient, fileConstruct.Signer, fileConstruct.Result, fileConstruct.Error));
                }

                Progress = 85;
                // The dataset is stored before the empty-input check, so an empty result set is
                // still written.
                if (!string.IsNullOrEmpty(resultDataset))
                    CreateDataset(resultDataset, dataSet);

                // When no source files matched, the FilesNotFound error is passed to Muffle rather
                // than thrown directly.
                if (fileCount == 0)
                    Muffle(() => { throw new ActivityException(CryptographyErrors.FilesNotFound, R.ErrorFilesNotFound); });
                Progress = 90;
            }
            catch (BelveNexException ex)
            {
                // BelveNex exceptions, including the activity errors raised above, pass through
                // without being wrapped.
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other failure is reported as CryptographyFailed, with the original message
                // as the format argument.
                throw new ActivityException(CryptographyErrors.CryptographyFailed, R.ErrorCryptographyFailed_f, ex.Message);
            }
        }
    }
}
