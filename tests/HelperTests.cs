/*
 * Tests shared helpers: named packet queues and file locks, COM port parsing, a self-inverse text
 * transform, prerequisite and file-use checks, fixed-point conversion and a navigation list. The
 * packet writer and reader meet through a shared name, and the reader takes each packet once, in
 * order, even while writes continue on another thread. LockManager is checked by counting holders
 * inside locked actions across many parallel calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraraRia;
using DraraRia.Common;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        [Fact]
        public void PacketsAreReadBackInOrderByAReaderOfTheSameName()
        {
            // Writer and reader are paired only by the name they share; the same name is reused
            // for the lock test below.
            var writer = new PacketWriter("HelperTests");
            var reader = new PacketReader("HelperTests");

            writer.Write("$1png\r\n");
            writer.Write("$1ses1\r\n");

            Assert.True(reader.Available());
            Assert.Equal("$1png\r\n", reader.ReadNext());
            // A packet already taken does not come back with the next write.
            writer.Write("$1chn\r\n");
            Assert.Equal("$1ses1\r\n", reader.ReadNext());
            Assert.Equal("$1chn\r\n", reader.ReadNext());
            Assert.False(reader.Available());
            // An empty queue gives an empty string rather than throwing or blocking.
            Assert.Equal("", reader.ReadNext());

            // A reader taking packets while a writer appends them gets each once, in order.
            Task writing = Task.Run(() =>
            {
                for (int i = 0; i < 300; i++)
                    writer.Write("$1png" + i + "\r\n");
            });
            var read = new List<string>();
            // Reading continues until the writer is done and nothing is left, so packets written
            // just before completion are not lost. Empty results mean the reader got ahead of the
            // writer and are skipped.
            while (!writing.IsCompleted || reader.Available())
            {
                string pkt = reader.ReadNext();
                if (pkt != "")
                    read.Add(pkt);
            }
            Assert.Equal(Enumerable.Range(0, 300).Select(i => "$1png" + i + "\r\n"), read);

            // Threads locking the same file never run their actions at the same time.
            int holders = 0, overlaps = 0;
            // Any overlap between two locked actions raises holders above 1 and is counted;
            // SpinWait widens the window in which an overlap could be seen.
            Parallel.For(0, 100000, i => LockManager.GetLock("HelperTests", () =>
            {
                if (Interlocked.Increment(ref holders) > 1)
                    Interlocked.Increment(ref overlaps);
                Thread.SpinWait(10);
                Interlocked.Decrement(ref holders);
            }));
            Assert.Equal(0, overlaps);
        }

        [Fact]
        public void ComPortNumberIsTakenOnlyFromCom1To255()
        {
            // A path that is not in COMn form gives 0, as do numbers outside 1 to 255.
            Assert.Equal(0u, DraraRia.Helpers.NumberFromComPortString("/dev/ttyUSB3"));
            Assert.Equal(0u, DraraRia.Helpers.NumberFromComPortString("COM0"));
            Assert.Equal(0u, DraraRia.Helpers.NumberFromComPortString("COM256"));
            Assert.Equal(12u, DraraRia.Helpers.NumberFromComPortString("COM12"));
        }

        [Fact]
        public void DeobfuscatingTwiceGivesTheInput()
        {
            const string text = "Sample text #42, {braces} and ümlauts ~ end";

            // One pass must change the text and a second pass must restore it exactly, including
            // non-ASCII characters.
            string once = DraraRia.Helpers.Deobfuscate(text);

            Assert.NotEqual(text, once);
            Assert.Equal(text, DraraRia.Helpers.Deobfuscate(once));
        }

        [Fact]
        public void LMFlashFolderNeedsTheProgramInAWritableFolder()
        {
            string folder = Pty.TempFolder();
            string missing = Path.Combine(folder, "missing");
            string flashPath = null;

            // A folder that does not exist throws, while an existing folder without the program
            // returns false.
            Assert.Throws<ArgumentException>(() => PrerequisitesCheck.LMFlashFolder(missing));
            Assert.False(ValdeVex.Common.Helpers.IsWritable(missing));
            Assert.False(PrerequisitesCheck.LMFlashFolder(folder));
            // VerifyPath returns false but still sets flashPath to the expected program path,
            // which the test then creates.
            Assert.False(DraraRia.Helpers.VerifyPath(folder, "LMFlash.exe", ref flashPath));
            // FileExists throws for a missing file rather than returning false.
            Assert.Throws<ArgumentException>(() => PrerequisitesCheck.FileExists(flashPath));
            File.WriteAllText(flashPath, "");
            Assert.True(PrerequisitesCheck.LMFlashFolder(folder));
            Assert.True(PrerequisitesCheck.FileExists(flashPath));
        }

        [Fact]
        public void FileIsInUseOnlyWhileAnotherStreamHoldsIt()
        {
            string path = Path.Combine(Pty.TempFolder(), "firmware.txt");
            File.WriteAllText(path, "@4400");

            // FileShare.None makes the open stream exclusive, so FileIsInUse sees the file as held
            // until the stream is disposed.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(DraraRia.Helpers.FileIsInUse(path));
            }
            Assert.False(DraraRia.Helpers.FileIsInUse(path));
            Assert.Throws<FileNotFoundException>(() => DraraRia.Helpers.FileIsInUse(path + ".missing"));
        }

        [Fact]
        public void FixedPointWordsAreScaledByTheirFractionBits()
        {
            var parameter = new global::Parameter();

            // The fraction bits set the divisor: 0x01000000 is 2^24, and 2^24 / 2^24 = 1.0. For
            // 5.23, -0x00400000 is -2^22, and -2^22 / 2^23 = -0.5.
            Assert.Equal(1.0, parameter.ToFixPt(0x01000000, global::Parameter.Type.FIXPT_8_24));
            Assert.Equal(-0.5, parameter.ToFixPt(-0x00400000, global::Parameter.Type.FIXPT_5_23));
            // A type that is not fixed point gives NaN.
            Assert.Equal(double.NaN, parameter.ToFixPt(1, global::Parameter.Type.INTEGER));
        }

        [Fact]
        public void NavigationListClampsCurrentIndexAtBothEnds()
        {
            var list = new NavigationList<string> { "a", "b", "c" };

            // Last moves the current position to the end, so MoveNext stays on "c" instead of
            // passing the end.
            Assert.Equal("c", list.Last);
            Assert.Equal("c", list.MoveNext);
            Assert.Equal("b", list.MovePrevious);
            // A negative index is clamped to 0, and moving on from there goes to "b".
            list.CurrentIndex = -4;
            Assert.Equal("a", list.Current);
            Assert.Equal("b", list.MoveNext);
        }
    }
}
