using System;
using System.Linq;
using AssemblyUpdater.Extensions;

namespace UpdaterState
{
	// Prints whether an assembly may need the API updater: UpdaterState <assembly> <api version> [configuration files...]
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: UpdaterState <assembly> <api version> [configuration files...]");
				return 1;
			}
			var configurations = args.Skip(2).ToArray();
			Console.WriteLine(args[0].IsPotentialCandidateForUpdating(args[1], configurations));
			foreach (var hash in configurations.HashesFor())
				Console.WriteLine(hash);
			return 0;
		}
	}
}
