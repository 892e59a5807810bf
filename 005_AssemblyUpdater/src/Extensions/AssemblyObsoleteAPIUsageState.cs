/*
 * Three states, as their names give them, of an assembly's obsolete-API use.
 */
namespace AssemblyUpdater.Extensions
{
	public enum AssemblyObsoleteAPIUsageState
	{
		NoReferencesToAssembliesWithUpdaterConfig,
		UpdatedForApiCompatVersion,
		MayNeedUpdating
	}
}
