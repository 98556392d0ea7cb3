// Shared by the tests of both parts: what a run prints.
using System;
using System.IO;

static class Printed
{
	// Standard output and standard error together.
	public static string By(Action run)
	{
		TextWriter output = Console.Out, error = Console.Error;
		var printed = new StringWriter();
		Console.SetOut(printed);
		Console.SetError(printed);
		try
		{
			run();
		}
		finally
		{
			Console.SetOut(output);
			Console.SetError(error);
		}
		return printed.ToString();
	}
}
