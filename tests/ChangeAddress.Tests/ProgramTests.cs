/*
 * Tests that Program.Main rewrites six-byte addresses in a bookmarks file and a memo file, using
 * the table in データ.before and データ.after. Each test builds a file in memory from filler and marker
 * bytes and records where addresses should change. It then writes the file into a temporary
 * application-data folder, runs Main through reflection, and compares the result with the input
 * patched at those offsets. The constructor swaps in an extended copy of the shared static table
 * and points the application-data folder at a fresh temp directory. Dispose restores the shipped
 * table and deletes the directory.
 */
namespace ChangeAddress.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Xunit;

    // Runs Program.Main as the program starts, on data files written where Main looks for them.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Thirty-four bytes, so index 33 below is its last byte; each bookmark carries the title
        /// right after its 0x8C marker.
        /// </summary>
        static readonly byte[] Title = Hex("BB91E383588379834383938CEA8EAB93548145986190BC8EAB93542089FC92F994C5");
        static readonly byte[] Old1 = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
        static readonly byte[] Old2 = { 0x11, 0x12, 0x13, 0x14, 0x15, 0x16 };
        static readonly byte[] New1 = { 0x8c, 0xb9, 0x95, 0xf1, 0x8d, 0xdd };
        static readonly byte[] New2 = { 0x8c, 0x91, 0x83, 0x58, 0x83, 0x79 };
        static readonly byte[] Unlisted = { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26 };

        /// <summary>
        /// Kept so Dispose can restore the static table, which every test in the process shares.
        /// </summary>
        readonly string[] shippedBefore = データ.before;
        readonly byte[,] shippedAfter = データ.after;
        /// <summary>
        /// A fresh random directory per instance; xUnit builds a new instance for each test, so
        /// tests do not see each other's files.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string dirpath;

        public ProgramTests()
        {
            Directory.CreateDirectory(temp);
            // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so the folder Main
            // reads lands under temp.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp + "/");
            dirpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                + "\\LogoVista_Dic\\LVEDBRSR\\1.0\\LDUserData";
            // The shipped rows, then two of the tests' own.
            int n = shippedBefore.Length;
            // Addresses are held as uppercase hex without dashes, so Old1 becomes 010203040506;
            // row i of after holds the bytes that replace before[i].
            データ.before = shippedBefore.Concat(new[] { BitConverter.ToString(Old1).Replace("-", ""), BitConverter.ToString(Old2).Replace("-", "") }).ToArray();
            データ.after = new byte[n + 2, 6];
            // Multidimensional arrays copy in row-major order, so the shipped rows fill rows 0 to
            // n-1 and rows n and n+1 stay zero until the loop fills them.
            Array.Copy(shippedAfter, データ.after, shippedAfter.Length);
            for (int j = 0; j < 6; j++)
            {
                データ.after[n, j] = New1[j];
                データ.after[n + 1, j] = New2[j];
            }
        }

        public void Dispose()
        {
            データ.before = shippedBefore;
            データ.after = shippedAfter;
            Directory.Delete(temp, true);
        }

        [Fact]
        public void BookmarksOfTheTitleWithListedAddressesAreReplaced()
        {
            var file = new MemoryStream();
            Write(file, Filler(10));
            // Ten filler bytes, then the marker at 10, the title at 11 to 44 and filler up to 621,
            // so first is 622.
            int first = Bookmark(file, Title, Old1);
            Write(file, Filler(5));
            var otherTitle = (byte[])Title.Clone();
            // Differs only in the title's last byte, so this bookmark must stay unchanged even
            // though its address is listed.
            otherTitle[33] = 0xC6;
            byte[] shipped = Hex(shippedBefore[0]); // a listed address that starts with 0x8C
            Bookmark(file, otherTitle, shipped);
            int second = Bookmark(file, Title, Old2); // right after that 0x8C
            // An address missing from before must be left as it is.
            Bookmark(file, Title, Unlisted);
            int third = Bookmark(file, Title, shipped);
            Write(file, new byte[] { 0x8C, 0xBB, 0x8D, 0xDD }); // 現在: a 0x8C in the last 34 bytes
            byte[] input = file.ToArray();

            File.WriteAllBytes(dirpath + "\\LVEDBRSR.bmk", input);
            RunMain();

            // Only the three bookmarks with the exact title and a listed address change; every
            // other byte, the trailing 0x8C included, must match the input.
            byte[] expected = Patch(input, first, New1);
            expected = Patch(expected, second, New2);
            expected = Patch(expected, third, Enumerable.Range(0, 6).Select(j => shippedAfter[0, j]).ToArray());
            Assert.Equal(expected, File.ReadAllBytes(dirpath + "\\LVEDBRSR.bmk"));
        }

        // Header, two records (the second marked 3A01), two pages and a tail.
        // Page 1, the 3A01 record's index, lists Old1 and Old2; page 0 lists them the other way round.
        [Fact]
        public void MemoPagesOfThe3A01RecordHaveBothAddressesReplacedWithoutBookmarksFile()
        {
            var file = new MemoryStream();
            Write(file, Filler(28));
            // The two 372-byte records start at 32, so the 3A01 mark sits at 676 and the pages
            // begin at 780.
            Write(file, new byte[] { 2, 0, 0, 0 });
            foreach (var mark in new[] { new byte[] { 0x3A, 0x02 }, new byte[] { 0x3A, 0x01 } })
            {
                Write(file, Filler(272));
                Write(file, mark);
                Write(file, Filler(98));
            }
            Write(file, new byte[] { 2, 0, 0, 0 });
            int first = 0, second = 0;
            // Each page is 552 bytes, so page 1 starts at 1332, first is 1600 and second is 1740.
            foreach (var page in new[] { new { No = (byte)0, A = Old2, B = Old1 }, new { No = (byte)1, A = Old1, B = Old2 } })
            {
                Write(file, new[] { page.No });
                Write(file, Filler(267));
                if (page.No == 1)
                    first = (int)file.Length;
                Write(file, page.A);
                Write(file, Filler(134));
                if (page.No == 1)
                    second = (int)file.Length;
                Write(file, page.B);
                Write(file, Filler(138));
            }
            Write(file, Filler(20));
            byte[] input = file.ToArray();

            File.WriteAllBytes(dirpath + "\\LVEDMEMO", input);
            RunMain();

            Assert.False(File.Exists(dirpath + "\\LVEDBRSR.bmk"));
            // Page 0 keeps both its addresses, although both are listed.
            byte[] expected = Patch(input, first, New1);
            expected = Patch(expected, second, New2);
            Assert.Equal(expected, File.ReadAllBytes(dirpath + "\\LVEDMEMO"));
        }

        // 0x8C, the title, 577 bytes, the address; gives the address's offset.
        static int Bookmark(MemoryStream file, byte[] title, byte[] address)
        {
            Write(file, new byte[] { 0x8C });
            Write(file, title);
            Write(file, Filler(577));
            // With Title, the address starts 612 bytes after the marker: 1, plus 34, plus 577.
            int offset = (int)file.Length;
            Write(file, address);
            return offset;
        }

        static void RunMain()
        {
            // Main is non-public, so it is found by reflection on the assembly holding データ;
            // invoking with no arguments fits only a parameterless Main.
            typeof(データ).Assembly.GetType("ChangeAddress.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, null);
        }

        static byte[] Patch(byte[] data, int offset, byte[] bytes)
        {
            // Works on a copy so input stays intact for the comparison and patches can be chained.
            var copy = (byte[])data.Clone();
            Array.Copy(bytes, 0, copy, offset, bytes.Length);
            return copy;
        }

        // Bytes 1 to 100, never 0x8C.
        static byte[] Filler(int n)
        {
            // 0x8C is 140, above 100, and 0x3A (58) is always followed by 59, so filler never
            // forms a 3A01 or 3A02 mark.
            return Enumerable.Range(0, n).Select(i => (byte)(i % 100 + 1)).ToArray();
        }

        static void Write(MemoryStream file, byte[] bytes)
        {
            file.Write(bytes, 0, bytes.Length);
        }

        static byte[] Hex(string hex)
        {
            // Reads two characters per byte in base 16; an odd trailing character is ignored.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }
    }
}
