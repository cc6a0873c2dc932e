/*
 * Produces an MD5-based fingerprint of a file or byte array without reading large inputs
 * completely. Inputs below about 2.3 parts are hashed as a whole. Larger inputs hash only their
 * first part and their last part, fed into one incremental MD5. The result therefore equals the
 * plain MD5 only for small inputs. Each static ComputeHash builds and disposes its own instance,
 * so no hash state carries over between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class PartialMD5 : IDisposable
    {
        private MD5 md5;
        private int PartSize;
        /// <summary>
        /// Integer arithmetic: with the default part size of 1048576 bytes the limit is 24117248 /
        /// 10 = 2411724 bytes. Because the limit exceeds two parts, the head and tail ranges never
        /// overlap.
        /// </summary>
        private int SinglePassLimit { get { return ((23 * PartSize) / 10); } }

        private PartialMD5(int partSize)
        {
            md5 = MD5.Create();
            PartSize = partSize;
        }

        private PartialMD5() : this(1048576) { }

        public void Dispose()
        {
            md5.Dispose();
        }

        public static byte[] ComputeHash(FileInfo fi)
        {
            byte[] result = null;
            using (Stream fs = fi.OpenRead())
            using (PartialMD5 pmd5 = new PartialMD5())
            {
                // The stream comes from a fresh OpenRead, so its position is 0, which both hashing
                // paths need.
                result = pmd5.MyComputeHash(fs);
            }
            return result;
        }

        public static byte[] ComputeHash(string filePathAndName)
        {
            return ComputeHash(new FileInfo(filePathAndName));
        }

        public static byte[] ComputeHash(byte[] bytes)
        {
            byte[] result = null;
            using (PartialMD5 pmd5 = new PartialMD5())
            {
                result = pmd5.MyComputeHash(bytes);
            }
            return result;
        }

        private byte[] MyComputeHash(Stream inputStream)
        {
            long PackageSize = inputStream.Length;

            if (PackageSize < SinglePassLimit)
            {
                // Small inputs go through the library's one-shot hash, which reads the stream to
                // its end.
                return md5.ComputeHash(inputStream);
            }

            // Resets the MD5 state before the incremental TransformBlock and TransformFinalBlock
            // calls.
            md5.Initialize();

            AddPart(inputStream, 0, PartSize, false);

            // Tail range. For a 3000000-byte file this covers bytes 1951424 to 2999999, after the
            // head bytes 0 to 1048575.
            AddPart(inputStream, (PackageSize - PartSize), PackageSize, true);

            // Hash is available only after TransformFinalBlock, which happens on the last chunk of
            // the final part.
            return md5.Hash;
        }

        private void AddPart(Stream inputStream, long start, long end, bool final)
        {
            inputStream.Position = start;
            bool Continue = true;
            byte[] Buffer = new byte[128 * 1024];
            long TotalBytesToProcess = end - start;
            int TotalBytesRead;
            int BytesToRead;
            bool CurrentPartDone = false;

            do
            {
                // Reads at most one 131072-byte buffer at a time, or less for the remainder of the
                // range.
                BytesToRead = ((TotalBytesToProcess < Buffer.Count()) ? ((int)TotalBytesToProcess) : Buffer.Count());
                TotalBytesRead = inputStream.Read(Buffer, 0, BytesToRead);
                TotalBytesToProcess -= TotalBytesRead;

                CurrentPartDone = (TotalBytesToProcess == 0);

                if (TotalBytesRead > 0)
                {
                    // Only the last chunk of the final range closes the hash; every other chunk is
                    // added with TransformBlock.
                    if (CurrentPartDone && final)
                    {
                        md5.TransformFinalBlock(Buffer, 0, TotalBytesRead);
                    }
                    else
                    {
                        md5.TransformBlock(Buffer, 0, TotalBytesRead, null, 0);
                    }
                }
                // Stops once the range is covered or a read returns no bytes.
                Continue = (TotalBytesRead > 0) && !CurrentPartDone;
            }
            while (Continue);
        }

        private byte[] MyComputeHash(byte[] bytes)
        {
            if (bytes.Count() < SinglePassLimit)
            {
                return md5.ComputeHash(bytes);
            }
            md5.Initialize();

            md5.TransformBlock(bytes, 0, PartSize, null, 0);

            // Hashes the last PartSize bytes of the array as the closing block, in the same way as
            // the stream's tail range.
            md5.TransformFinalBlock(bytes, (bytes.Count() - PartSize), PartSize);

            return md5.Hash;
        }

    }
}
