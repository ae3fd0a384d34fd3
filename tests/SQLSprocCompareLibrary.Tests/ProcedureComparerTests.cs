/*
 * Exercises ProcedureComparer and DiffList_TextData on in-memory data, with no server. Procedures
 * builds a Sprocs from alternating name and code arguments. Each test then asks the comparer for
 * one kind of procedure at a time and checks the names it returns.
 */
using System.Linq;
using SQLSprocCompareLibrary;
using SQLSprocCompareLibrary.DiffEngine;
using Xunit;

namespace SQLSprocCompareLibrary.Tests
{
    public class ProcedureComparerTests
    {
        private static Sprocs Procedures(params string[] nameAndCode)
        {
            Sprocs sprocs = new Sprocs();
            for (int i = 0; i < nameAndCode.Length; i += 2)
            {
                // Setting the code field directly gives each SP its text without a Database to
                // fetch it from.
                sprocs.List.Add(new SP { Name = nameAndCode[i], code = nameAndCode[i + 1] });
            }
            return sprocs;
        }

        private static string[] Names(Sprocs sprocs)
        {
            return sprocs.List.Select(p => p.Name).ToArray();
        }

        [Fact]
        public void GetProceduresSortsTwoCollectionsByKind()
        {
            Sprocs source = Procedures("dbo.Same", "select 1", "dbo.Edited", "select 2", "dbo.Gone", "select 3");
            Sprocs target = Procedures("dbo.Same", "select 1", "dbo.Edited", "select 22", "sales.Added", "select 4");
            ProcedureComparer comparer = new ProcedureComparer();

            Assert.Equal(new[] { "dbo.Same" }, Names(comparer.GetProcedures(source, target, SP.ProcedureType.Unchanged)));
            Assert.Equal(new[] { "sales.Added" }, Names(comparer.GetProcedures(source, target, SP.ProcedureType.New)));
            Assert.Equal(new[] { "dbo.Gone" }, Names(comparer.GetProcedures(source, target, SP.ProcedureType.Removed)));
            Sprocs changed = comparer.GetProcedures(source, target, SP.ProcedureType.Changed);
            Assert.Equal(new[] { "dbo.Edited" }, Names(changed));
            // The changed entry's OldSproc is expected to be the Target instance itself, not a
            // copy.
            Assert.Same(target.List[1], changed.List[0].OldSproc);
        }

        [Fact]
        public void NamesMatchCaseSensitivelyAndCodeExactly()
        {
            Sprocs source = Procedures("dbo.Proc", "select 1", "dbo.Spaced", "select  1", "dbo.Cased", "SELECT 1");
            Sprocs target = Procedures("dbo.proc", "select 1", "dbo.Spaced", "select 1", "dbo.Cased", "select 1");
            ProcedureComparer comparer = new ProcedureComparer();

            // Names compare with case, so dbo.Proc and dbo.proc are one removed and one new
            // procedure. Code compares character for character, so a doubled space or an
            // upper-case SELECT counts as a change.
            Assert.Equal(new[] { "dbo.proc" }, Names(comparer.GetProcedures(source, target, SP.ProcedureType.New)));
            Assert.Equal(new[] { "dbo.Proc" }, Names(comparer.GetProcedures(source, target, SP.ProcedureType.Removed)));
            Assert.Empty(comparer.GetProcedures(source, target, SP.ProcedureType.Unchanged).List);
            Assert.Equal(new[] { "dbo.Spaced", "dbo.Cased" }, Names(comparer.GetProcedures(source, target, SP.ProcedureType.Changed)));
        }

        [Fact]
        public void DiffListSplitsTextIntoLines()
        {
            // Lines split on \n only, so the first line keeps its \r and the closing \n leaves an
            // empty fourth line, giving a count of 4.
            IDiffList lines = new DiffList_TextData("create procedure p\r\nas\nselect 1\n");

            Assert.Equal(4, lines.Count());
            Assert.Equal("create procedure p\r", lines.GetByIndex(0));
            Assert.Equal("select 1", lines.GetByIndex(2));
            Assert.Equal("", lines.GetByIndex(3));
        }
    }
}
