/*
 * Encrypts, signs, decrypts and verifies files in OpenPGP form with BouncyCastle, packing
 * SourceFiles into a TAR before writing and unpacking a TAR after reading when asked. The public
 * methods build a PgpEncryptedDataGenerator with CreateEncryption and signature generators with
 * CreateSignatures, then hand them to Write, which nests armor, encryption, compression, one-pass
 * signatures, the literal packet and trailing signatures around the input. Reading goes through
 * Read, which manages the output and temp files, and ReadMessage, which walks the packets, opens
 * encrypted data through OpenEncrypted and feeds the literal bytes to the signature checks. A
 * SignatureCheck gathers each signature's outcome for Verify and DecryptAndVerify to turn into a
 * VerifyDataset. Keyrings are read from their paths on every call; the only shared state is the
 * static SecureRandom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Data;
using BelveNex.Plugins.Cryptography.Dataset;
using ICSharpCode.SharpZipLib.Tar;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Security;

namespace BelveNex.Plugins.Cryptography.Client
{
    /// <summary>
    /// Standard OpenPGP on files: one writer serves Encrypt, attached Sign and EncryptAndSign, one
    /// reader Decrypt, attached Verify and DecryptAndVerify. A failure leaves no destination file that
    /// the call made.
    /// </summary>
    public class OpenPgpClient
    {
        /// <summary>
        /// 64 KiB: the chunk size of Copy, and the buffer given to the encryption and compression
        /// generators, which then write their packets in partial-length chunks instead of needing
        /// the whole length first.
        /// </summary>
        private const int BufferSize = 1 << 16;
        /// <summary>
        /// The three outcomes SignatureCheck records per signature; Result compares against these
        /// exact strings.
        /// </summary>
        private const string Valid = "Valid";
        private const string Invalid = "Invalid";
        private const string KeyNotFound = "KeyNotFound";
        /// <summary>
        /// One generator shared by every call and instance; PgpEncryptedDataGenerator takes it for
        /// the session keys.
        /// </summary>
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>Encrypts Source, or a TAR of SourceFiles, to the recipients and a non-empty Passphrase.</summary>
        public void Encrypt(EncryptConstruct construct)
        {
            // An empty passphrase becomes null, so CreateEncryption adds no passphrase method;
            // with no recipients either, it then throws.
            string passphrase = string.IsNullOrEmpty(construct.Passphrase) ? null : construct.Passphrase;
            // Encrypt always derives the passphrase key with the Normal count byte 0x60; only
            // EncryptAndSign takes a level from its construct.
            var encryption = CreateEncryption(construct, passphrase, (int)ProtectionLevel.Normal);
            // No signature generators, so Write's hashing callback does nothing and no signature
            // packets are written.
            Write(construct, encryption, new List<PgpSignatureGenerator>(), false, PgpLiteralData.Binary, false);
        }

        /// <summary>Decrypts Source to Destination, or unpacks its TAR content into Destination's folder.</summary>
        public void Decrypt(DecryptConstruct construct)
        {
            // With no SignatureCheck, ReadMessage walks past one-pass and signature packets
            // without evaluating them.
            Read(construct, construct.Recipients, construct.Passphrase, construct.ExtractTar, null);
        }

        /// <summary>Signs Source, or a TAR of SourceFiles: a signed message, or (Detached) only the signature.</summary>
        public void Sign(SignConstruct construct)
        {
            // A TAR is always signed as binary, even with TextCompatibilityMode.
            bool text = construct.TextCompatibilityMode && !construct.TARArchive;
            var signatures = CreateSignatures(construct.SecretKeyRing, construct.Signers, construct.HashAlgorithm, text);
            // Detached makes Write skip encryption, compression and the literal packet and emit
            // only the signatures over the input's bytes.
            Write(construct, null, signatures, text, text ? PgpLiteralData.Text : PgpLiteralData.Binary, construct.SignMode == SignType.Detached);
        }

        /// <summary>Checks a signed message (content to Destination, if given) or a detached SignatureFile over Source.</summary>
        public VerifyDataset Verify(VerifyConstruct construct)
        {
            var check = new SignatureCheck(construct.PublicKeyRing, construct.Signers, construct.AutoVerify);
            if (construct.SignMode == SignType.Attached)
            {
                // No recipients or passphrase are passed, so an encrypted message opens here only
                // through a secret key in the construct's secret keyring unlocked with an empty
                // password.
                Read(construct, null, null, construct.ExtractTar, check);
            }
            else
            {
                // Detached mode reads the signature file as the message, discards any content and
                // names Source as detachedData, so Source's bytes are hashed after all signatures
                // have been seen.
                using (var file = File.OpenRead(construct.SignatureFile))
                    ReadMessage(PgpUtilities.GetDecoderStream(file), Stream.Null, null, null, null, check, construct.Source);
            }
            // Result fills Source, Destination, Signature and Validity; the signature-file fields
            // are added here.
            var result = check.Result(construct);
            result.SignatureFile = construct.SignatureFile;
            result.SignType = construct.SignMode;
            return result;
        }

        /// <summary>One message: encrypted(compressed(one-pass signatures, literal data, signatures)).</summary>
        public void EncryptAndSign(EncryptAndSignConstruct construct)
        {
            // EncryptAndSign passes its Passphrase unchanged and its own ProtectionLevel as the
            // S2K count byte; Encrypt's empty-to-null step is not applied here.
            var encryption = CreateEncryption(construct, construct.Passphrase, (int)construct.ProtectionLevel);
            bool text = construct.TextCompatibilityMode && !construct.TARArchive;
            var signatures = CreateSignatures(construct.SecretKeyRing, construct.Signers, construct.HashAlgorithm, text);
            // InputText marks the literal packet as text without changing the signature type or
            // the content, both of which stay binary unless text is set.
            Write(construct, encryption, signatures, text, text || construct.InputText ? PgpLiteralData.Text : PgpLiteralData.Binary, false);
        }

        /// <summary>Decrypts as Decrypt does and checks the inner signature as Verify does.</summary>
        public VerifyDataset DecryptAndVerify(DecryptAndVerifyConstruct construct)
        {
            var check = new SignatureCheck(construct.PublicKeyRing, construct.Signers, construct.AutoVerify);
            // Recipients and the passphrase open the data, and the same check collects the inner
            // signatures in one pass over the file.
            Read(construct, construct.Recipients, construct.Passphrase, construct.ExtractTar, check);
            return check.Result(construct);
        }

        /// <summary>Encryption to the recipients (none without a keyring) and the passphrase (null: none).</summary>
        private static PgpEncryptedDataGenerator CreateEncryption(EncryptConstruct construct, string passphrase, int s2kCount)
        {
            // The construct's value is cast straight to BouncyCastle's tag, as the enums' values
            // are the OpenPGP algorithm numbers; the generator below gets the integrity packet
            // only with UseNewFeatures.
            var cipher = (SymmetricKeyAlgorithmTag)construct.SymmetricKeyAlgorithm;
            // The integrity-protected packet has no old format, so it wins over UseOldPackets.
            var generator = construct.UseOldPackets && !construct.UseNewFeatures
                ? new PgpEncryptedDataGenerator(cipher, Random, true)
                : new PgpEncryptedDataGenerator(cipher, construct.UseNewFeatures, Random);
            // Null when no public keyring path is given; Named then gets null, so recipients are
            // ignored and only the passphrase can count.
            var keys = ReadKeys(construct.PublicKeyRing, s => new PgpPublicKeyRingBundle(s));
            int methods = 0;
            foreach (LegacyKey recipient in Named(keys == null ? null : construct.Recipients))
            {
                // The first ring any of whose keys the recipient name matches, by key id or user
                // id text.
                var ring = keys.GetKeyRings().FirstOrDefault(r => Matches(recipient.KeyId, r.GetPublicKeys()));
                // Candidate keys must be able to encrypt, be unrevoked and have flags allowing
                // either encryption use; sorting on IsMasterKey puts subkeys (false) before the
                // master key (true), so an encryption subkey wins when the ring has one.
                var key = ring == null ? null : ring.GetPublicKeys()
                    .Where(k => k.IsEncryptionKey && !k.HasRevocation() && Allows(k, KeyFlags.EncryptComms | KeyFlags.EncryptStorage))
                    .OrderBy(k => k.IsMasterKey).FirstOrDefault();
                // A named recipient without a usable key fails the whole call instead of being
                // skipped.
                if (key == null)
                    throw new PgpException(string.Format("No public encryption key was found for recipient '{0}'.", recipient.KeyId.Trim()));
                generator.AddMethod(key);
                methods++;
            }
            if (passphrase != null)
            {
                // The S2K count byte c sets the octets hashed as (16 + (c & 15)) << ((c >> 4) +
                // 6): Normal 0x60 gives 16 << 12 = 65536, Low 0x10 gives 2048, Maximum 0xFF gives
                // 31 << 21.
                generator.AddMethodUtf8(passphrase.ToCharArray(), HashAlgorithmTag.Sha256, s2kCount);
                methods++;
            }
            // Methods, not recipients, are counted, so a passphrase alone suffices.
            if (methods == 0)
                throw new PgpException("No recipient key or passphrase was given to encrypt with.");
            return generator;
        }

        /// <summary>A signature generator for each signer's signing key, unlocked with its password.</summary>
        private static List<PgpSignatureGenerator> CreateSignatures(string secretKeyRing, List<LegacyKey> signers, OpenPgpHashAlgorithm hash, bool text)
        {
            // Without a secret keyring path, keys is null and every named signer fails below.
            var keys = ReadKeys(secretKeyRing, s => new PgpSecretKeyRingBundle(s));
            var generators = new List<PgpSignatureGenerator>();
            foreach (LegacyKey signer in Named(signers))
            {
                var ring = keys == null ? null : keys.GetKeyRings().FirstOrDefault(r => Matches(signer.KeyId, r.GetPublicKeys()));
                // The first secret key in ring order that can sign, carries private material and
                // whose flags allow signing data.
                var key = ring == null ? null : ring.GetSecretKeys()
                    .FirstOrDefault(k => k.IsSigningKey && !k.IsPrivateKeyEmpty && Allows(k.PublicKey, KeyFlags.SignData));
                if (key == null)
                    throw new PgpException(string.Format("No secret signing key was found for signer '{0}'.", signer.KeyId.Trim()));
                var generator = new PgpSignatureGenerator(key.PublicKey.Algorithm, (HashAlgorithmTag)hash);
                // Text signatures use the canonical-text type, which hashes the CRLF line ends
                // Write produces; Unlock throws naming the key when the password is wrong.
                generator.InitSign(text ? PgpSignature.CanonicalTextDocument : PgpSignature.BinaryDocument, Unlock(key, signer.Password));
                generators.Add(generator);
            }
            // An empty or all-blank signer list throws, so Sign and EncryptAndSign never write an
            // unsigned result.
            if (generators.Count == 0)
                throw new PgpException("No signer was given.");
            return generators;
        }

        /// <summary>
        /// Writes armor, encryption, compression, one-pass signatures, literal data and signatures
        /// (detached: only these) of Source, a TAR of SourceFiles, or for a text signature a copy
        /// with CRLF line ends, as its literal data must hold them.
        /// </summary>
        private static void Write(WriteConstruct construct, PgpEncryptedDataGenerator encryption, List<PgpSignatureGenerator> signatures, bool text, char format, bool detached)
        {
            // Every chunk read from the input is fed to all signature generators; with none it
            // does nothing.
            Action<byte[], int> update = (buffer, count) => signatures.ForEach(s => s.Update(buffer, 0, count));
            string input = construct.Source;
            // A TAR or a CRLF copy goes into a temp file that becomes the input; finally removes
            // it, as input then differs from Source.
            if (construct.TARArchive || text)
            {
                input = Path.GetTempFileName();
            }
            bool created = false;
            try
            {
                if (construct.TARArchive)
                {
                    // Null SourceFiles gives an empty TAR rather than an error.
                    CreateTar(construct.SourceFiles ?? new List<string>(), input);
                }
                else if (text)
                {
                    using (var source = File.OpenRead(construct.Source))
                    using (var copy = new BufferedStream(File.Create(input)))
                    {
                        // Converts bare LF to CRLF byte by byte, with previous holding the last
                        // byte read: a\nb\r\nc becomes a\r\nb\r\nc, while a lone CR and existing
                        // CRLF pairs are kept.
                        int previous = -1;
                        int b = source.ReadByte();
                        while (b >= 0)
                        {
                            if (b == '\n' && previous != '\r')
                            {
                                copy.WriteByte((byte)'\r');
                            }
                            copy.WriteByte((byte)b);
                            previous = b;
                            b = source.ReadByte();
                        }
                    }
                }
                // The input first; the destination opened, then emptied: File.Create empties a file
                // in use (the source) before it fails on Mono.
                using (var source = File.OpenRead(input))
                using (Stream file = new FileStream(construct.Destination, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // Set only once the destination is open, so a failure before that never
                    // deletes an existing destination.
                    created = true;
                    // OpenOrCreate keeps old content, so the file is cut to zero here before
                    // writing.
                    file.SetLength(0);
                    // Every later layer writes through armor when set, so closing output last
                    // writes the armor trailer after all packets.
                    var output = construct.Armor ? new ArmoredOutputStream(file, false) : file;
                    // Detached output is never encrypted, even when an encryption generator was
                    // passed.
                    var encrypted = encryption == null || detached ? null : encryption.Open(output, new byte[BufferSize]);
                    var target = encrypted ?? output;
                    Stream compressed = null;
                    // Detached output is never compressed, and Uncompressed skips the compressed
                    // packet entirely.
                    if (construct.CompressionMode != OpenPgpCompressionAlgorithm.Uncompressed && !detached)
                    {
                        var compression = new PgpCompressedDataGenerator((CompressionAlgorithmTag)construct.CompressionMode);
                        target = compressed = construct.UseOldPackets ? compression.Open(target) : compression.Open(target, new byte[BufferSize]);
                    }
                    // Signature and one-pass packets are encoded directly on this stream, and the
                    // literal packet is opened on it too.
                    var packets = new BcpgOutputStream(target, construct.UseOldPackets ? PacketFormat.Legacy : PacketFormat.Current);
                    if (detached)
                    {
                        // Detached: the input is only read for hashing and its bytes are
                        // discarded.
                        Copy(source, Stream.Null, update);
                    }
                    else
                    {
                        // All but the last one-pass signature announce another; signatures follow in reverse.
                        for (int i = 0; i < signatures.Count; i++)
                            signatures[i].GenerateOnePassVersion(i < signatures.Count - 1).Encode(packets);
                        // A TAR's literal name is the destination's name without its last
                        // extension, e.g. out/docs.tar.gpg gives docs.tar; otherwise it is
                        // Source's file name.
                        string name = construct.TARArchive ? Path.GetFileNameWithoutExtension(construct.Destination) : Path.GetFileName(construct.Source);
                        // The length and modification time come from input, so for a TAR or CRLF
                        // copy they describe that temp file, not Source.
                        using (var content = new PgpLiteralDataGenerator(construct.UseOldPackets).Open(packets, format, name, source.Length, File.GetLastWriteTimeUtc(input)))
                            Copy(source, content, update);
                    }
                    // In detached mode these are the only packets written.
                    for (int i = signatures.Count - 1; i >= 0; i--)
                        signatures[i].Generate().Encode(packets);
                    // Layers close inner to outer: compression, then encryption, then armor or the
                    // file, so each writes its trailer into the layer around it.
                    if (compressed != null)
                    {
                        compressed.Close();
                    }
                    if (encrypted != null)
                    {
                        encrypted.Close();
                    }
                    output.Close();
                }
            }
            catch
            {
                // Removes the destination this call truncated, even if it held an earlier file,
                // then rethrows unchanged.
                if (created)
                    File.Delete(construct.Destination);
                throw;
            }
            finally
            {
                // Only a temp input is deleted; Source itself never is.
                if (input != construct.Source)
                    File.Delete(input);
            }
        }

        /// <summary>Puts the files in a TAR, named relative to their common folder.</summary>
        private static void CreateTar(List<string> files, string tarFile)
        {
            char separator = Path.DirectorySeparatorChar;
            // Starts at the first file's folder with a trailing separator; an empty list gives an
            // empty root.
            string root = files.Count == 0 ? string.Empty : Path.GetDirectoryName(Path.GetFullPath(files[0])) + separator;
            // Climbs one folder at a time until every full path starts with root, compared
            // ordinally so case differences count: /a/b/x.txt and /a/c/y.txt move root from /a/b/
            // to /a/, giving entries b/x.txt and c/y.txt.
            while (files.Any(f => !Path.GetFullPath(f).StartsWith(root, StringComparison.Ordinal)))
                root = Path.GetDirectoryName(root.TrimEnd(separator)).TrimEnd(separator) + separator;
            using (var tar = new TarOutputStream(File.Create(tarFile), Encoding.UTF8))
            {
                foreach (FileInfo file in files.Select(f => new FileInfo(f)))
                {
                    // The entry name is the path below root with forward slashes.
                    var entry = TarEntry.CreateTarEntry(file.FullName.Substring(root.Length).Replace(separator, '/'));
                    entry.Size = file.Length;
                    entry.ModTime = file.LastWriteTimeUtc;
                    entry.TarHeader.Mode = 420; // rw-r--r--
                    tar.PutNextEntry(entry);
                    using (var source = file.OpenRead())
                        source.CopyTo(tar);
                    tar.CloseEntry();
                }
            }
        }

        /// <summary>Reads Source to Destination (or unpacks its TAR content); truncation fails as "Unexpected end of data".</summary>
        private static void Read(OpenPgpConstruct construct, List<LegacyKey> recipients, string passphrase, bool extractTar, SignatureCheck check)
        {
            // Without a Destination, content goes to Stream.Null, so a message is checked without
            // being written.
            bool toFile = !string.IsNullOrEmpty(construct.Destination);
            string output = null;
            // With extractTar, content lands in a temp file first and is later either unpacked or
            // copied to Destination.
            if (toFile && extractTar)
            {
                output = Path.GetTempFileName();
            }
            else if (toFile)
            {
                output = construct.Destination;
            }
            bool created = false;
            try
            {
                using (var file = File.OpenRead(construct.Source))
                using (Stream content = toFile ? new FileStream(output, FileMode.OpenOrCreate, FileAccess.Write) : Stream.Null)
                {
                    // Marked after the output opens, so a failed open deletes nothing.
                    created = toFile;
                    // Truncates an existing output file kept by OpenOrCreate; on Stream.Null it
                    // does nothing.
                    content.SetLength(0);
                    ReadMessage(PgpUtilities.GetDecoderStream(file), content, construct.SecretKeyRing, recipients, passphrase, check, null);
                }
                // A ustar header unpacks the entries, by their own names, into Destination's
                // folder, and Destination itself is not written; other content is copied over
                // Destination.
                if (toFile && extractTar && IsTar(output))
                    ExtractTar(output, Path.GetDirectoryName(Path.GetFullPath(construct.Destination)));
                else if (toFile && extractTar)
                    File.Copy(output, construct.Destination, true);
            }
            catch (Exception e)
            {
                // Only a direct destination is deleted here; with extractTar, output is the temp
                // file that finally removes.
                if (created && !extractTar)
                    File.Delete(output);
                // Searches the whole inner-exception chain: an EndOfStreamException or a message
                // containing premature end becomes an IOException keeping the original as its
                // inner exception, and anything else is rethrown as is.
                for (Exception cause = e; cause != null; cause = cause.InnerException)
                {
                    if (cause is EndOfStreamException || cause.Message.ToLowerInvariant().Contains("premature end"))
                        throw new IOException("Unexpected end of data: the file is truncated (" + cause.Message + ").", e);
                }
                throw;
            }
            finally
            {
                // The temp file is removed whether the read succeeded or not.
                if (toFile && extractTar)
                    File.Delete(output);
            }
        }

        /// <summary>
        /// Decrypts, decompresses, writes the literal data (or reads detachedData), checks the
        /// signatures (one-pass ones, or those before the data) and the integrity.
        /// </summary>
        private static void ReadMessage(Stream input, Stream content, string secretKeyRing, List<LegacyKey> recipients, string passphrase, SignatureCheck check, string detachedData)
        {
            // The factory reads from the decoder stream, which takes both armored and binary
            // input.
            var factory = new PgpObjectFactory(input);
            PgpEncryptedData encrypted = null;
            // Draining the packet bodies at the end tells truncation, which the factory takes for an end.
            var bodies = new List<Stream>();
            // One-pass signatures whose key was found, and signatures met before any literal data;
            // both are verified only after the content is hashed.
            var onePass = new List<PgpOnePassSignature>();
            var leading = new List<PgpSignature>();
            // Update methods of every signature being checked; the hash callback feeds each chunk
            // of content to all of them.
            var hashes = new List<Action<byte[], int, int>>();
            Action<byte[], int> hash = (buffer, count) => hashes.ForEach(h => h(buffer, 0, count));
            bool hasContent = false;
            PgpObject item = factory.NextPgpObject();
            while (item != null)
            {
                // With no check these stay null, and both loops below skip the signature packets.
                var onePassList = check == null ? null : item as PgpOnePassSignatureList;
                var signatures = check == null ? null : item as PgpSignatureList;
                // Only the first encrypted packet is opened; a later one matches no branch and is
                // passed over.
                if (item is PgpEncryptedDataList && encrypted == null)
                {
                    // The new factory reads the decrypted stream, so packets after the encrypted
                    // packet in the outer stream are never read.
                    bodies.Add(OpenEncrypted((PgpEncryptedDataList)item, secretKeyRing, recipients, passphrase, out encrypted));
                    factory = new PgpObjectFactory(bodies[bodies.Count - 1]);
                }
                else if (item is PgpCompressedData)
                {
                    // The factory reads the decompressed stream, while the raw packet stream is
                    // kept for the drain at the end.
                    factory = new PgpObjectFactory(((PgpCompressedData)item).GetDataStream());
                    bodies.Add(((PgpCompressedData)item).GetInputStream());
                }
                else if (item is PgpLiteralData)
                {
                    // In detached mode a literal packet in the signature file is an error.
                    if (detachedData != null)
                        throw new PgpException("The signature file is not a detached signature: it holds signed data.");
                    // Content is hashed as it is copied, by every check registered so far; a
                    // one-pass or leading signature that comes after the literal packet hashes
                    // none of it.
                    Copy(((PgpLiteralData)item).GetInputStream(), content, hash);
                    hasContent = true;
                }
                // A one-pass signature whose key Find rejects is not hashed; its trailing
                // signature then finds no signer and is recorded as KeyNotFound.
                for (int i = 0; onePassList != null && i < onePassList.Count; i++)
                {
                    var key = check.Find(onePassList[i].KeyId);
                    if (key != null)
                    {
                        onePassList[i].InitVerify(key);
                        onePass.Add(onePassList[i]);
                        hashes.Add(onePassList[i].Update);
                    }
                }
                for (int i = 0; signatures != null && i < signatures.Count; i++)
                {
                    var signature = signatures[i];
                    // After the content, a signature closes the one-pass signature with the same
                    // key id; before it, the signature itself hashes what follows.
                    if (hasContent)
                    {
                        var signer = onePass.FirstOrDefault(s => s.KeyId == signature.KeyId);
                        if (signer == null)
                        {
                            check.Add(signature.KeyId, KeyNotFound);
                        }
                        else if (signer.Verify(signature))
                        {
                            check.Add(signature.KeyId, Valid);
                        }
                        else
                        {
                            check.Add(signature.KeyId, Invalid);
                        }
                    }
                    else
                    {
                        var key = check.Find(signature.KeyId);
                        // Each leading signature is kept even without a key, so it is still
                        // reported below.
                        leading.Add(signature);
                        if (key != null)
                        {
                            signature.InitVerify(key);
                            hashes.Add(signature.Update);
                        }
                    }
                }
                item = factory.NextPgpObject();
            }
            // Detached data is hashed only after every signature packet has been registered.
            if (detachedData != null)
            {
                using (var data = File.OpenRead(detachedData))
                    Copy(data, Stream.Null, hash);
                hasContent = true;
            }
            // Leading signatures are verified only now, after all content, and Find is asked again
            // to tell a missing key.
            foreach (PgpSignature signature in leading)
            {
                if (check.Find(signature.KeyId) == null)
                {
                    check.Add(signature.KeyId, KeyNotFound);
                }
                else if (signature.Verify())
                {
                    check.Add(signature.KeyId, Valid);
                }
                else
                {
                    check.Add(signature.KeyId, Invalid);
                }
            }
            // Drains innermost first, as each inner body is read through the outer ones; a
            // truncated file then fails here instead of ending quietly.
            for (int i = bodies.Count - 1; i >= 0; i--)
                Copy(bodies[i], Stream.Null, (buffer, count) => { });
            // A file with no literal packet and no detached data, such as a bare keyring, fails
            // here.
            if (!hasContent)
                throw new PgpException("The file holds no OpenPGP message content.");
            // The integrity check runs only for protected data and only after the drain has read
            // it to its end.
            if (encrypted != null && encrypted.IsIntegrityProtected() && !encrypted.Verify())
                throw new PgpException("The integrity check failed: the encrypted data was modified.");
        }

        /// <summary>Opens the data with a secret key (the recipient's password, else the passphrase) or the passphrase.</summary>
        private static Stream OpenEncrypted(PgpEncryptedDataList list, string secretKeyRing, List<LegacyKey> recipients, string passphrase, out PgpEncryptedData opened)
        {
            // The secret keyring is read again for each encrypted list.
            var keys = ReadKeys(secretKeyRing, s => new PgpSecretKeyRingBundle(s));
            Exception failure = null;
            // Tries each encrypted-data packet in order; the first that opens returns its stream.
            foreach (PgpEncryptedData data in list.GetEncryptedDataObjects())
            {
                // Set before trying, so the caller receives the packet whose stream was returned.
                opened = data;
                var sealedKey = data as PgpPublicKeyEncryptedData;
                // A secret key is looked up only for public-key packets and only when a keyring
                // was given.
                var secret = sealedKey == null || keys == null ? null : keys.GetSecretKey(sealedKey.KeyId);
                try
                {
                    if (secret != null && !secret.IsPrivateKeyEmpty)
                    {
                        var ring = keys.GetSecretKeyRing(sealedKey.KeyId).GetPublicKeys();
                        var recipient = Named(recipients).FirstOrDefault(r => Matches(r.KeyId, ring));
                        // The password is that of a listed recipient naming this key's ring, when
                        // it has one; otherwise the passphrase, which Unlock turns into an empty
                        // string when null.
                        return sealedKey.GetDataStream(Unlock(secret, recipient != null && recipient.Password != null ? recipient.Password : passphrase));
                    }
                    // A passphrase packet is tried only with a non-null passphrase.
                    if (data is PgpPbeEncryptedData && passphrase != null)
                        return ((PgpPbeEncryptedData)data).GetDataStreamUtf8(passphrase.ToCharArray());
                }
                catch (PgpException e)
                {
                    // A blank passphrase that fails tells less than a missing key does.
                    if (secret != null)
                    {
                        // A key that will not unlock keeps the latest such error, overwriting any
                        // earlier one.
                        failure = e;
                    }
                    else if (!string.IsNullOrEmpty(passphrase))
                    {
                        // A failing non-empty passphrase is wrapped in a plainer message; a
                        // failing blank one leaves failure as it was.
                        failure = new PgpException("The passphrase does not decrypt the file.", e);
                    }
                }
            }
            opened = null;
            string ids = string.Join(", ", list.GetEncryptedDataObjects().OfType<PgpPublicKeyEncryptedData>().Select(d => d.KeyId.ToString("X16")));
            // Without a recorded failure, the message lists the public-key packets' ids as 16
            // uppercase hex digits, or none when only passphrase packets exist.
            throw failure ?? new PgpException(string.Format("No secret key or passphrase decrypts the file (its key ids: {0}).", ids.Length == 0 ? "none" : ids));
        }

        /// <summary>Whether the file is a TAR archive: its first header holds the "ustar" mark.</summary>
        private static bool IsTar(string path)
        {
            // A ustar header keeps its mark at offset 257, so 262 bytes cover it; a file shorter
            // than that is not a TAR here.
            byte[] header = new byte[262];
            using (var file = File.OpenRead(path))
                return file.Read(header, 0, header.Length) == header.Length && Encoding.ASCII.GetString(header, 257, 5) == "ustar";
        }

        /// <summary>Unpacks the TAR into the folder.</summary>
        private static void ExtractTar(string tarFile, string folder)
        {
            using (var tar = new TarInputStream(File.OpenRead(tarFile), Encoding.UTF8))
            {
                TarEntry entry = tar.GetNextEntry();
                while (entry != null)
                {
                    // Entry names are joined to the folder as they stand, with their folders
                    // created first.
                    string path = Path.Combine(folder, entry.Name);
                    Directory.CreateDirectory(entry.IsDirectory ? path : Path.GetDirectoryName(path));
                    if (!entry.IsDirectory)
                    {
                        // File.Create overwrites a file already at the path.
                        using (var file = File.Create(path))
                            tar.CopyEntryContents(file);
                    }
                    entry = tar.GetNextEntry();
                }
            }
        }

        /// <summary>A keyring file, binary or ASCII-armored; none when no path is given.</summary>
        private static T ReadKeys<T>(string path, Func<Stream, T> read) where T : class
        {
            // Callers treat null as no keyring: no recipients, no signer keys, or no keys to
            // verify with.
            if (string.IsNullOrEmpty(path))
                return null;
            using (var file = File.OpenRead(path))
                return read(PgpUtilities.GetDecoderStream(file));
        }

        /// <summary>The keys given by name, blank ones skipped.</summary>
        private static IEnumerable<LegacyKey> Named(List<LegacyKey> keys)
        {
            // A null list counts as empty; ids that are null, empty or whitespace are dropped.
            return (keys ?? new List<LegacyKey>()).Where(k => !string.IsNullOrWhiteSpace(k.KeyId));
        }

        /// <summary>Whether a hex key id (8 or 16 digits, "0x" optional) or user id text names one of the keys.</summary>
        private static bool Matches(string name, IEnumerable<PgpPublicKey> keys)
        {
            string text = (name ?? string.Empty).Trim();
            string hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
            ulong id;
            // Eight or sixteen hex digits compare with a key id, the 8-digit form only against its
            // low 32 bits: 0x89ABCDEF matches any key, subkeys included, whose id ends in
            // 89ABCDEF.
            if ((hex.Length == 8 || hex.Length == 16) && ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id))
                return keys.Any(k => ((ulong)k.KeyId & (hex.Length == 8 ? 0xFFFFFFFFUL : ulong.MaxValue)) == id);
            // Any other text matches when it appears, ignoring case, in a user id of any of the
            // keys; empty text matches nothing, and an 8- or 16-digit hex text is never tried as
            // user id text.
            return text.Length > 0 && keys.Any(k => k.GetUserIds().Any(u => u.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>Whether the key's flags allow the use; a key without flags allows all.</summary>
        private static bool Allows(PgpPublicKey key, int flags)
        {
            // Takes the first signature on the key that carries hashed key flags; later signatures
            // are not consulted.
            var hashed = key.GetSignatures().Select(s => s.GetHashedSubPackets())
                .FirstOrDefault(v => v != null && v.HasSubpacket(SignatureSubpacketTag.KeyFlags));
            // Any one requested bit suffices, so a key flagged only for storage encryption passes
            // the EncryptComms | EncryptStorage test.
            return hashed == null || (hashed.GetKeyFlags() & flags) != 0;
        }

        /// <summary>
        /// Unlocks the secret key with the password, null taken as empty, and on a wrong password
        /// throws a PgpException naming the key id in 16 hex digits with the original as inner
        /// exception.
        /// </summary>
        private static PgpPrivateKey Unlock(PgpSecretKey key, string password)
        {
            try
            {
                return key.ExtractPrivateKeyUtf8((password ?? string.Empty).ToCharArray());
            }
            catch (PgpException e)
            {
                throw new PgpException(string.Format("The password does not unlock the secret key {0:X16}.", key.KeyId), e);
            }
        }

        /// <summary>
        /// Copies to the end of from, handing each chunk to seen before writing it, so hashing and
        /// writing see the same bytes.
        /// </summary>
        private static void Copy(Stream from, Stream to, Action<byte[], int> seen)
        {
            byte[] buffer = new byte[BufferSize];
            int count = from.Read(buffer, 0, buffer.Length);
            while (count > 0)
            {
                seen(buffer, count);
                to.Write(buffer, 0, count);
                count = from.Read(buffer, 0, buffer.Length);
            }
        }

        /// <summary>The keys that may vouch for signatures, and what the signatures came to.</summary>
        private sealed class SignatureCheck
        {
            /// <summary>
            /// Null without a public keyring path, so Find then finds nothing and every signature
            /// is recorded as KeyNotFound.
            /// </summary>
            private readonly PgpPublicKeyRingBundle keys;
            private readonly List<LegacyKey> signers;
            private readonly bool autoVerify;
            /// <summary>
            /// Parallel lists: entry i of each describes the same signature, in the order the
            /// signatures were checked.
            /// </summary>
            private readonly List<string> signatures = new List<string>();
            private readonly List<string> validities = new List<string>();

            public SignatureCheck(string publicKeyRing, List<LegacyKey> signers, bool autoVerify)
            {
                keys = ReadKeys(publicKeyRing, s => new PgpPublicKeyRingBundle(s));
                this.signers = signers;
                this.autoVerify = autoVerify;
            }

            /// <summary>The signing key: any in the keyring with AutoVerify, else only a listed signer's.</summary>
            public PgpPublicKey Find(long keyId)
            {
                var key = keys == null ? null : keys.GetPublicKey(keyId);
                // A key missing from the ring is returned as null at once; with AutoVerify any key
                // in the ring serves.
                if (key == null || autoVerify)
                    return key;
                var ring = keys.GetPublicKeyRing(keyId).GetPublicKeys();
                // Otherwise the key's ring must be named by a listed signer, by id or user id;
                // with no signers listed nothing is found.
                return Named(signers).Any(s => Matches(s.KeyId, ring)) ? key : null;
            }

            /// <summary>Notes a signature: the key id, the key's user id when known, and the validity.</summary>
            public void Add(long keyId, string validity)
            {
                var ring = keys == null ? null : keys.GetPublicKeyRing(keyId);
                // The user id comes from the ring's master key, so a subkey's signature shows its
                // master key's first user id.
                string user = ring == null ? null : ring.GetPublicKey().GetUserIds().FirstOrDefault();
                // Recorded as the 16-digit hex id, then the user id when one is known.
                signatures.Add(keyId.ToString("X16") + (user == null ? string.Empty : " " + user));
                validities.Add(validity);
            }

            /// <summary>Valid when every signature is, Invalid when one is not, else KeyNotFound.</summary>
            public VerifyDataset Result(OpenPgpConstruct construct)
            {
                var result = new VerifyDataset();
                result.Source = construct.Source;
                result.Destination = construct.Destination;
                // One line per signature, joined with the platform's line end.
                result.Signature = string.Join(Environment.NewLine, signatures);
                // An Invalid anywhere wins; otherwise one KeyNotFound or no signatures at all
                // gives KeyNotFound, so Valid and KeyNotFound together yield KeyNotFound.
                if (validities.Contains(Invalid))
                {
                    result.Validity = Invalid;
                }
                else if (validities.Count > 0 && validities.All(v => v == Valid))
                {
                    result.Validity = Valid;
                }
                else
                {
                    result.Validity = KeyNotFound;
                }
                return result;
            }
        }
    }
}
