/*
 * Verifies signed files with an OpenPGP client and can record one result row per file in a named
 * dataset. Binder settings are checked and copied into a single VerifyConstruct holding the key
 * rings, sign mode, signer key ids and flags. The source is expanded into a file list, and each
 * file gets a FileConstruct that carries its destination and Result before the shared construct is
 * handed to client.Verify. The loop stops early when the task is aborting and moves Progress from
 * 40 toward 85; afterwards the dataset is stored and an empty list is reported. Failures that are
 * not BelveNexException are wrapped as CryptographyFailed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Types;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Client;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Data;
using BelveNex.Plugins.Cryptography.Activities.Cryptography;
using BelveNex.Plugins.Cryptography.Dataset;
using AR = BelveNex.Resources.Plugins.Cryptography.R;

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
    [ActivityRuntime(Executes = typeof(VerifyActivity))]
    public class VerifyRuntime : CryptographyRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as VerifyBinder;

            #region initialize
            try
            {
                var vc = new VerifyConstruct();

                //get and validate source
                String source = binder.RSource;
                // Only the first '|'-separated entry's directory is checked. When that entry has
                // no directory part, the current directory is prefixed to the whole source string,
                // so a.sig becomes the current directory followed by \a.sig.
                var files = source.Split('|');
                String directory = Path.GetDirectoryName(files[0]);
                if (!String.IsNullOrEmpty(directory))
                {
                    if (!Directory.Exists(directory))
                        throw new ActivityException(CryptographyErrors.FilesNotFound, AR.ErrorFilesNotFound);
                }
                else
                    source = string.Format(@"{0}\{1}", Environment.CurrentDirectory, source);

                //get and validate destination
                String destination = binder.Destination;
                // An empty destination means no output file: files are logged as detached,
                // CheckFileOptions is skipped and no archive flag is reset. A bare file name is
                // placed in the current directory; otherwise a missing folder is created here,
                // before any file is verified.
                if (!String.IsNullOrEmpty(destination))
                {
                    String destinationFolder = Path.GetDirectoryName(destination);
                    if (String.IsNullOrEmpty(destinationFolder))
                        destination = string.Format(@"{0}\{1}", Environment.CurrentDirectory, destination);
                    else
                    {
                        if (!Directory.Exists(destinationFolder))
                            Directory.CreateDirectory(destinationFolder);
                    }
                }
                
                // get and validate public key ring file
                vc.PublicKeyRing = binder.RPublicKeyRing;
                if (!File.Exists(vc.PublicKeyRing))
                    throw new ActivityException(CryptographyErrors.PublicKeyRingFileNotExist, AR.ErrorPublicKeyRingFileNotExist, vc.PublicKeyRing);

                // get and validate secret key ring file
                vc.SecretKeyRing = binder.RSecretKeyRing;
                if (!File.Exists(vc.SecretKeyRing))
                    throw new ActivityException(CryptographyErrors.SecretKeyRingFileNotExist, AR.ErrorSecretKeyRingFileNotExist, vc.SecretKeyRing);

                // get signature file
                vc.SignMode = binder.SignType;
                // The signature file is read only for detached signatures; other modes leave
                // SignatureFile unset.
                if (vc.SignMode == SignType.Detached)
                {
                    vc.SignatureFile = binder.RSignatureFile;
                }

                // build keys to verify (public keys with specified key id values)
                vc.Signers = new List<LegacyKey>();
                foreach (Signer key in binder.SignersCollection)
                {
                    //BEP-2136 If key id is null or empty then don't add it to LegacyKey.
                    if (!String.IsNullOrWhiteSpace(key.KeyId))
                    {
                        // Each non-blank key id is passed through Evaluate before use, so the
                        // stored id is the evaluated text rather than the raw binder value.
                        String keyIdText = Evaluate(key.KeyId);
                        var lk = new LegacyKey();
                        lk.KeyId = keyIdText;
                        vc.Signers.Add(lk);
                    }
                }
                vc.AutoVerify = binder.AutoVerify;
                vc.UseNewFeatures = binder.UseNewFeatures;
                vc.UseOldPackets = binder.UseOldPackets;

                // decrypt file options
                vc.ExtractTar = binder.ExtractTARArchive;

                // output file option
                string removeExtension = binder.RemoveExtension;

                // get the result dataset name, if set
                string resultDataset = string.Empty;
                // A blank dataset name turns off result recording; resultDataSet stays null in
                // that case and is only touched under the same check.
                if (!String.IsNullOrWhiteSpace(binder.ResultDataset)) resultDataset = binder.ResultDataset;
                #endregion

                /* progress update */this.Progress = 30;

                // GetFileList receives the source after any prefixing. Its count is logged here
                // and later decides whether FilesNotFound is raised.
                List<string> fileList = GetFileList(source, binder);

                //log total file count
                int totalCount = fileList.Count;
                this.Log(AR.ActivityRunningCryptographyVerifyTotal, totalCount);

                /* progress update */this.Progress = 40;

                DataSet resultDataSet = String.IsNullOrEmpty(resultDataset) ? null : new DataSet(new[] { "Source", "Destination", "SignatureFile","SignType", "Signature","Validity", "Result", "Error" });

                /*start OpenPgpClient*/
                OpenPgpClient client = new OpenPgpClient();

                // vc is reused for every file: only Source and Destination change per iteration,
                // and all other settings stay as set above.
                foreach (var file in fileList)
                {
                    // Progress rises by one per file until it reaches 85; starting at 40, it stops
                    // rising after the 45th file.
                    if (!IsTaskAborting)
                    {
                        // increase progress if it is not reaching to max value
                        if (Progress < 85)
                            Progress++;

                        //intialize construct item
                        FileConstruct fc = new FileConstruct();
                        // Only a file whose Result is still true after CheckFileOptions is
                        // verified.
                        fc.Result = true;
                        fc.Source = file;
                        if (!String.IsNullOrEmpty(destination))
                        {
                            string destFile = fc.Source;//BEP-2525
                            if (!string.IsNullOrEmpty(removeExtension))
                            {
                                // ChangeExtension with null strips the extension, e.g. "a.txt.sig"
                                // becomes "a.txt".
                                destFile = Path.ChangeExtension(destFile, null);
                            }
                            // The output name is built from the source setting, the file path
                            // after any extension stripping, the destination and the
                            // PreserveFolderStructure flag.
                            fc.Destination = GenerateOutputFileName(source, destFile, destination, binder.PreserveFolderStructure);
                            this.Log(AR.ActivityRunningCryptographyVerify, fc.Source, fc.Destination);
                        }
                        else
                        {
                            this.Log(AR.ActivityRunningCryptographyVerifyDetached, fc.Source, vc.SignatureFile);
                        }
                        if (!String.IsNullOrEmpty(destination)) CheckFileOptions(binder, fc);

                        // A file that is not verified keeps this empty VerifyDataset, so its row
                        // has blank verify fields but still records the FileConstruct's Result and
                        // Error.
                        VerifyDataset currRow = new VerifyDataset();
                        if (fc.Result)
                        {
                            vc.Source = fc.Source;
                            vc.Destination = fc.Destination;
                            currRow = client.Verify(vc);
                            if (!String.IsNullOrEmpty(destination))
                            {
                                // The archive flag is changed only when an output file exists
                                // after verification and ResetArchiveFlag is set.
                                if (File.Exists(fc.Destination)) //BEP-1382
                                {
                                    if (binder.ResetArchiveFlag)
                                    {
                                        ToggleFileAttribute(fc.Destination, FileAttributes.Archive);
                                    }
                                }
                            }
                        }
                        /*add result data row*/
                        if (!String.IsNullOrEmpty(resultDataset)) resultDataSet.Rows.Add(resultDataSet.CreateRow(currRow.Source, currRow.Destination, currRow.SignatureFile, currRow.SignType, currRow.Signature, currRow.Validity, fc.Result, fc.Error));
                    }
                    else
                    {
                        // Aborting stops the loop, but the rows gathered so far are still stored
                        // below.
                        break;
                    }
                }
                /*progress update*/
                this.Progress = 85;

                /*create result data set object*/
                if (!String.IsNullOrEmpty(resultDataset))
                    CreateDataset(resultDataset, resultDataSet);

                // An empty file list is reported only after the dataset step, and the exception is
                // passed through Muffle rather than thrown directly.
                if (totalCount == 0)
                    Muffle(() => { throw new ActivityException(CryptographyErrors.FilesNotFound, AR.ErrorFilesNotFound); });

                /*progress update*/
                this.Progress = 90;
            }
            catch (BelveNexException aex)
            {
                // BelveNexException instances are rethrown; every other exception becomes
                // CryptographyFailed carrying the original message.
                throw aex;
            }
            catch (Exception ex)
            {
                throw new ActivityException(CryptographyErrors.CryptographyFailed, AR.ErrorCryptographyFailed_f, ex.Message);
            }
        }
    }
}
