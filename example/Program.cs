using System;
using PelsaZo.kiss.CustomErrors;

namespace PelsaZo.kiss.CustomErrors.Example {
	#region Program

	// Logs each argument as the message of an exception, then reads today's log back.
	public class Program {
		public static void Main(string[] args) {
			foreach (string message in args) {
				// An empty message is the harmless mistake: LogException records nothing and returns false.
				Console.WriteLine(CustomErrorDOManager.Instance().LogException("Program", "Main", new Exception(message), DateTime.Now, true));
			}
			Console.WriteLine(CustomErrorDOManager.Instance().GetFilePath());
			foreach (CustomErrorVO customErrorVO in CustomErrorDOManager.Instance().GetVOs()) {
				Console.WriteLine(string.Join(" | ", customErrorVO.ErrorSourceClass, customErrorVO.ErrorSourceMethod, customErrorVO.HResult, customErrorVO.ErrorMessage));
			}
		}
	}
	#endregion // Program
}
