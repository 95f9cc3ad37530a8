/*
 * Checks the task catalogue reader and breakpoint hit counting. The catalogue tests write an ATL
 * file with one top-level task and one task two folders deep. They then check listings, lookups by
 * path and by id, and the exception for entries that are not found. The breakpoint test records,
 * after each increment, whether the hit count counts as reached.
 */
using System.IO;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class AtlFileInterrogatorTests : TaskTestBase
    {
        private string WriteAtl()
        {
            // Top sits at the root and Run sits under Reports, then Daily, so its path is
            // Reports\Daily\Run.
            string path = Path.Combine(Data, "Tasks.atl");
            File.WriteAllText(path,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><AMTASKFILE>" +
                "<TASK NAME=\"Top\" ID=\"{1}\" FILENAME=\"c:\\top.aml\" />" +
                "<TASKFOLDER NAME=\"Reports\"><TASKFOLDER NAME=\"Daily\">" +
                "<TASK NAME=\"Run\" ID=\"{2}\" FILENAME=\"c:\\run.aml\" />" +
                "</TASKFOLDER></TASKFOLDER>" +
                "</AMTASKFILE>");
            return path;
        }

        [Fact]
        public void ListsTaskNamesWithAndWithoutIdsAcrossFolders()
        {
            string atl = WriteAtl();
            Assert.Equal(new[] { "Top", "Reports\\Daily\\Run" }, AtlFileInterrogator.GetManagedTaskNames(atl, false));
            // With ids requested, each entry becomes "id,path".
            Assert.Equal(new[] { "{1},Top", "{2},Reports\\Daily\\Run" }, AtlFileInterrogator.GetManagedTaskNames(atl, true));
        }

        [Fact]
        public void FindsIdAndFileByPathIgnoringCaseAndFileById()
        {
            string atl = WriteAtl();
            // Path matching ignores case in every part.
            Assert.Equal("{2}", AtlFileInterrogator.GetTaskIdFromTaskPath(atl, "REPORTS\\daily\\rUN"));
            Assert.Equal("c:\\run.aml", AtlFileInterrogator.GetTaskFilePathFromTaskPath(atl, "reports\\Daily\\Run"));
            Assert.Equal("c:\\top.aml", AtlFileInterrogator.GetTaskFilePathFromTaskId(atl, "{1}"));
        }

        [Fact]
        public void UnknownPathUnknownIdAndUnloadableFileRaiseNoSuchTaskPath()
        {
            string atl = WriteAtl();
            // "Reports\Run" leaves out the Daily folder, so no match is found. A missing file also
            // raises NoSuchTaskPathException.
            Assert.Throws<NoSuchTaskPathException>(() => AtlFileInterrogator.GetTaskIdFromTaskPath(atl, "Reports\\Run"));
            Assert.Throws<NoSuchTaskPathException>(() => AtlFileInterrogator.GetTaskFilePathFromTaskId(atl, "{9}"));
            Assert.Throws<NoSuchTaskPathException>(() => AtlFileInterrogator.GetManagedTaskNames(Path.Combine(Data, "missing.atl"), false));
        }
    }

    public class RuntimeBreakpointTests
    {
        /// <summary>
        /// Returns IsHitCountReached after each of the given number of increments.
        /// </summary>
        private static bool[] Hits(RuntimeBreakpoint bp, int times)
        {
            var reached = new bool[times];
            for (int i = 0; i < times; i++)
            {
                bp.IncrementHitCount();
                reached[i] = bp.IsHitCountReached;
            }
            return reached;
        }

        [Fact]
        public void HitCountRulesDecideWhenABreakpointFires()
        {
            // A count of 2 fires only on the second hit, and with true it fires from the second
            // hit on. With no arguments it fires on every hit, and with the text "x = 1" it never
            // fires from hits alone.
            Assert.Equal(new[] { false, true, false }, Hits(new RuntimeBreakpoint(2), 3));
            Assert.Equal(new[] { false, true, true }, Hits(new RuntimeBreakpoint(2, true), 3));
            Assert.Equal(new[] { true, true }, Hits(new RuntimeBreakpoint(), 2));
            Assert.Equal(new[] { false, false }, Hits(new RuntimeBreakpoint("x = 1"), 2));
        }
    }
}
