/*
 * Tests the shared error-log manager through its singleton: logging exceptions, reading entries
 * back in order, searching them, and saving, loading and deleting today's log file. Each test
 * reaches the manager through Manager() and relies on the constructor's reset, since the list and
 * today's file outlive a single test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelsaZo.kiss.CustomErrors;
using Xunit;

namespace PelsaZo.kiss.CustomErrors.Tests {
	#region CustomErrorDOManagerTests

	// One class: the manager is one shared list writing one file for today, so the tests run one at a time.
	public class CustomErrorDOManagerTests {
		/// <summary>
		/// The time of day is not midnight, so a round trip must keep the full timestamp, and day
		/// searches must ignore the time.
		/// </summary>
		private static readonly DateTime	PI_DAY = new DateTime(2015, 3, 14, 9, 26, 53);

		// Each test starts from an empty list with no file for today.
		public CustomErrorDOManagerTests() {
			// The file goes first: the save-then-log test shows LogException pulls in today's
			// file, so a leftover file would bring an earlier test's entries back into this one.
			Manager().DeleteTodaysLogFile();
			Clear();
		}

		private static CustomErrorDOManager Manager() {
			return CustomErrorDOManager.Instance();
		}

		// A name with no file behind it resets the shared list.
		private static void Clear() {
			Manager().LoadFromFile(Path.Combine(AppContext.BaseDirectory, "no such file.log"));
		}

		private static Exception Nested(string message) {
			return new InvalidOperationException(message, new ArgumentException("inner", new IOException("inner inner")));
		}

		// Every field of the entry that Nested("disk full") logged on PI_DAY from Class.Method.
		private static void AssertNested(CustomErrorVO vo) {
			// Both sides are tuples, so a failure shows all seven fields at once. The expected
			// HResult comes from a fresh InvalidOperationException rather than a literal number.
			Assert.Equal(("Class", "Method", new InvalidOperationException().HResult, "disk full", "inner", "inner inner", PI_DAY), (vo.ErrorSourceClass, vo.ErrorSourceMethod, vo.HResult, vo.ErrorMessage, vo.InnerErrorMessage, vo.InnerInnerErrorMessage, vo.ErrorDateTime));
		}

		#region log
		[Fact]
		public void LogException_RecordsEveryField_AndIsTrueOnlyWhenSaved() {
			// With the save flag false the entry is still recorded but the call returns false, as
			// the next line proves.
			Assert.False(Manager().LogException("Class", "Method", Nested("disk full"), PI_DAY, false));
			AssertNested(Manager().GetLastError().CustomErrorVO);

			Assert.True(Manager().LogException("Class", "Method", new Exception("printer offline"), DateTime.Now, true));
			Assert.True(File.Exists(Manager().GetFilePath()));
		}

		[Fact]
		public void LogException_NullOrEmptyMessage_RecordsNothing() {
			Assert.False(Manager().LogException("Class", "Method", null, DateTime.Now, true));
			Assert.False(Manager().LogException("Class", "Method", new Exception(""), DateTime.Now, true));
			// The manager itself is enumerable, so Assert.Empty counts its entries directly.
			Assert.Empty(Manager());
			Assert.False(File.Exists(Manager().GetFilePath()));
		}
		#endregion // log

		#region read back and find
		[Fact]
		public void GetLastError_And_GetVOs_FollowTheOrderOfLogging() {
			Assert.Null(Manager().GetLastError());
			Manager().LogException("A", "a", new Exception("first"), DateTime.Now, false);
			Manager().LogException("B", "b", new Exception("second"), DateTime.Now, false);
			// GetLastError gives the most recently logged entry, not the first.
			Assert.Equal("second", Manager().GetLastError().CustomErrorVO.ErrorMessage);
			Assert.Equal(new[] { "first", "second" }, Manager().GetVOs().ConvertAll(vo => vo.ErrorMessage));
		}

		[Fact]
		public void Find_ByHResult_Message_AndDay() {
			Manager().LogException("A", "a", new ArgumentException("Disk full"), PI_DAY, false);
			// This is 23:00 on the same day as PI_DAY, so it still belongs to that day; C falls on
			// the next day.
			Manager().LogException("B", "b", new InvalidOperationException("disk full"), PI_DAY.Date.AddHours(23), false);
			Manager().LogException("C", "c", new InvalidOperationException("printer offline"), PI_DAY.AddDays(1), false);

			// A is left out because ArgumentException carries a different HResult from
			// InvalidOperationException.
			Assert.Equal(new[] { "B", "C" }, Sources(Manager().GetDsOByHResult(new InvalidOperationException().HResult)));
			// Only B matches, because A's "Disk full" differs in case, so the message search is
			// case-sensitive.
			Assert.Equal(new[] { "B" }, Sources(Manager().GetDOsByErrorMessage("disk")));
			// An empty search text matches every entry.
			Assert.Equal(3, Manager().GetDOsByErrorMessage("").Count);
			Assert.Equal(new[] { "A", "B" }, Sources(Manager().GetDOsByDate(PI_DAY.Date)));
		}

		private static List<string> Sources(List<CustomErrorDO> customErrorDOs) {
			return customErrorDOs.ConvertAll(customErrorDO => customErrorDO.CustomErrorVO.ErrorSourceClass);
		}
		#endregion // read back and find

		#region today's log file
		[Fact]
		public void GetFilePath_IsTodaysFileInTheApplicationFolder() {
			string filePath = Manager().GetFilePath();
			// The name depends on the current culture's short date, with slashes turned into
			// underscores.
			string expected = "CustomErrorDOManager_" + DateTime.Now.ToShortDateString().Replace("/", "_") + ".log";
			// BaseDirectory ends with a separator, which is trimmed so the expected path has no
			// doubled separator.
			Assert.Equal(Path.Combine(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), expected), filePath);
			Assert.Equal((filePath, Path.GetDirectoryName(filePath)), (Manager().FilePath, Manager().FolderName));
		}

		[Fact]
		public void SaveToFile_ThenLogException_ContinuesFromTodaysFile() {
			Manager().LogException("A", "a", new Exception("first"), DateTime.Now, false);
			Manager().LogException("B", "b", new Exception("second"), DateTime.Now, false);
			Assert.Equal(Manager().GetFilePath(), Manager().SaveToFile());
			Clear();
			// After Clear the list is empty, yet logging "third" brings back "first" and "second"
			// from today's file, ahead of the new entry.
			Manager().LogException("C", "c", new Exception("third"), DateTime.Now, false);
			Assert.Equal(new[] { "first", "second", "third" }, Manager().GetVOs().ConvertAll(vo => vo.ErrorMessage));
		}

		[Fact]
		public void LoadFromFile_BringsEveryFieldBack_AndOnlyAMissingFileEmptiesTheList() {
			Manager().LogException("Class", "Method", Nested("disk full"), PI_DAY, true);
			string filePath = Manager().GetFilePath();
			Clear();
			Assert.Empty(Manager());

			Manager().LoadFromFile(filePath);
			AssertNested(Assert.Single(Manager().GetVOs()));

			// Unlike a missing file, a null or empty path leaves the list untouched.
			Manager().LoadFromFile(null);
			Manager().LoadFromFile("");
			Assert.Single(Manager());

			// A file that can't be read throws, leaves the list as it was and is let go.
			File.WriteAllText(filePath, "<ArrayOfCustomErrorDO><CustomErrorDO>");
			Assert.Throws<InvalidOperationException>(() => Manager().LoadFromFile(filePath));
			Assert.Single(Manager());
			// Opening with FileShare.None throws if any handle on the file is still open, so this
			// line fails unless the failed load closed the file.
			new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
		}

		[Fact]
		public void DeleteFile_RemovesAReadOnlyFile_AndDeleteTodaysLogFile_OnlyAnExistingOne() {
			string readOnly = Path.Combine(AppContext.BaseDirectory, "read only.log");
			File.WriteAllText(readOnly, "x");
			File.SetAttributes(readOnly, FileAttributes.ReadOnly);
			// DeleteFile returns true even though the file was marked read-only.
			Assert.True(Manager().DeleteFile(readOnly));
			Assert.False(File.Exists(readOnly));

			Manager().LogException("A", "a", new Exception("first"), DateTime.Now, true);
			Assert.True(Manager().DeleteTodaysLogFile());
			Assert.False(File.Exists(Manager().GetFilePath()));
			// Once today's file is gone, a second delete has nothing to remove and returns false.
			Assert.False(Manager().DeleteTodaysLogFile());
		}
		#endregion // today's log file
	}
	#endregion // CustomErrorDOManagerTests
}
