/*
 * Records, per assembly, what was removed (types, fields, methods, interface implementations,
 * custom attribute usages and assembly references) and writes it out as a plain-text log. Each
 * recording method resolves its target to an assembly's simple name and goes through GetStats.
 * GetStats creates one SweepStats.ModifiedAssembly per name the first time that name is seen, so
 * an assembly appears only once something has been recorded against it. Removed elements that are
 * not types, methods or fields are kept apart as strings, grouped by their runtime type. Write
 * belongs after all recording: it prints grand totals summed over every assembly, then one sorted
 * section per assembly, then the uncategorized groups.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Diagnostic
{
    /// <summary>
    /// All state lives in the two dictionaries at the end of the class, and nothing clears them, so
    /// a report covers every call made on the instance.
    /// </summary>
    internal class SweepReport
    {
        /// <summary>
        /// WriteToDefaultLocation writes under this name, and Write opens a non-appending
        /// StreamWriter, so an existing file with this name is overwritten.
        /// </summary>
        public const string DefaultFileName = "SweepReport.log";
        /// <summary>
        /// Both prefixes replace the tail of the indent rather than being added to it, so a removed
        /// entry's name stays in the same column as unmarked entries; see FormatTypeForLogging.
        /// </summary>
        public const string EntireTypeRemovedLoggingPreFix = "- ";
        /// <summary>
        /// This must not be longer than the eight-space member indent used in
        /// WriteSectionForAssembly, or the Substring in FormatMemberForLogging throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public const string EntireMemberRemovedLoggingPreFix = "- ";

        /// <summary>
        /// Returns the dictionary's live value collection, not a snapshot: assemblies recorded
        /// later appear in it, and enumerating it while a new assembly is being recorded throws.
        /// </summary>
        public ICollection<SweepStats.ModifiedAssembly> Assemblies { get { return _assemblySweepStats.Values; } }

        public void ReferenceRemoved(AssemblyDefinition assembly,
            AssemblyNameReference reference)
        {
            // The entry is filed under the assembly that lost the reference, not under the
            // referenced assembly, and only the reference's simple Name is stored.
            GetStats(assembly).ReferencesRemoved.Add(reference.Name);
        }

        public void InterfaceRemoved(TypeDefinition type,
            InterfaceImplementation iface)
        {
            // Stats are found through the implementing type's module and assembly; the per-type
            // bookkeeping is left to ModifiedAssembly.
            GetStats(type).AddRemovedInterfaceImplementation(type, iface);
        }

        /// <summary>
        /// Dispatches on the element's runtime type, testing TypeDefinition, MethodDefinition and
        /// FieldDefinition in that order. Each match returns early, so an element counted there
        /// never also lands in the uncategorized table. A null element fails all three tests and
        /// then throws at element.GetType().
        /// </summary>
        public void ElementRemoved(IMetadataTokenProvider element)
        {
            if (element is TypeDefinition typeDefinition)
            {
                GetStats(typeDefinition).AddRemovedType(typeDefinition);
                return;
            }
            if (element is MethodDefinition methodDefinition)
            {
                GetStats(methodDefinition).AddRemovedMethod(methodDefinition);
                return;
            }
            if (element is FieldDefinition fieldDefinition)
            {
                GetStats(fieldDefinition).AddRemovedField(fieldDefinition);
                return;
            }

            // Any other element is grouped by its exact CLR type, so two different definition
            // classes get two separate report sections. Only the ToString text is kept, not the
            // element itself.
            List<string> uncategorizedList = null;
            // The first element of each runtime type creates the list; later elements of that type
            // append to it.
            if (!_uncategorizedTable.TryGetValue(element.GetType(), out uncategorizedList))
            {
                uncategorizedList = new List<string>();
                _uncategorizedTable[element.GetType()] = uncategorizedList;
            }
            uncategorizedList.Add(element.ToString());
        }

        /// <summary>
        /// Files each usage under the assembly that owns the provider: module attributes go to the
        /// module's assembly, and method and field attributes go to their declaring type's
        /// assembly. Other providers, such as properties or parameters, match no branch and are
        /// dropped without being recorded.
        /// </summary>
        public void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
        {
            if (provider is AssemblyDefinition assemblyDefinition)
                GetStats(assemblyDefinition).AddRemovedAssemblyCustomAttributeUsage(attribute);
            else if (provider is ModuleDefinition moduleDefinition)
                GetStats(moduleDefinition.Assembly).AddRemovedModuleCustomAttributeUsage(attribute);
            else if (provider is TypeDefinition typeDefinition)
                GetStats(typeDefinition).AddRemovedCustomAttributeUsage(typeDefinition, attribute);
            else if (provider is MethodDefinition methodDefinition)
                GetStats(methodDefinition.DeclaringType).AddRemovedCustomAttributeUsage(methodDefinition, attribute);
            else if (provider is FieldDefinition fieldDefinition)
                GetStats(fieldDefinition.DeclaringType).AddRemovedCustomAttributeUsage(fieldDefinition, attribute);
        }

        public void WriteToDefaultLocation(UnityLinkContext context)
        {
            // The directory is ensured before the path is combined, so the StreamWriter in Write
            // does not fail on a missing output directory.
            Write(context.DiagnosticsOutputDirectory.EnsureDirectoryExists().Combine(DefaultFileName));
        }

        /// <summary>
        /// The output order is a grand summary, then one section per assembly sorted by name, then
        /// one section per uncategorized runtime type. Those last sections follow dictionary
        /// enumeration order, but the entries inside each one are sorted.
        /// </summary>
        public void Write(NiceIO.NPath outputPath)
        {
            using (var writer = new StreamWriter(outputPath.ToString()))
            {
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("All Assemblies");
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("Summary:");
                // Each grand total sums the same per-assembly counter that WriteSectionForAssembly
                // prints. For example, 3 type removals in one assembly and 5 in another print 8
                // here. With nothing recorded, every line prints 0.
                writer.WriteLine(string.Format("  Total Type Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovals.Count).Sum()));
                writer.WriteLine(string.Format("    Nested = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterNested).Sum()));
                writer.WriteLine(string.Format("    Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfaces).Sum()));
                writer.WriteLine(string.Format("    Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClass).Sum()));
                writer.WriteLine(string.Format("    Generic Types = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Generic Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfacesWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Generic Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClassWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Attributes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAttributes).Sum()));
                writer.WriteLine(string.Format("  Total Field Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalFieldsRemoved).Sum()));
                writer.WriteLine(string.Format("  Total Method Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalMethodsRemoved).Sum()));
                writer.WriteLine(string.Format("  Total Interface Implementation Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalInterfaceImplementationRemovalCounter).Sum()));
                writer.WriteLine(string.Format("  Total Custom Attribute Usage Removals = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalCounter).Sum()));
                writer.WriteLine(string.Format("    On Assembly = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnAssemblyRemoved).Sum()));
                writer.WriteLine(string.Format("    On Module = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnModuleRemoved).Sum()));
                writer.WriteLine(string.Format("    On Types = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnTypesRemoved).Sum()));
                writer.WriteLine(string.Format("    On Fields = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalFromFieldsCounter).Sum()));
                writer.WriteLine(string.Format("    On Methods = {0}", _assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalFromMethodsCounter).Sum()));
                writer.WriteLine("---------------------------------------------------");
                // ToSortedList copies the keys before sorting, so the dictionary is untouched and
                // assemblies print in sorted order rather than in the order they were first
                // recorded.
                foreach (var assemblyName in ToSortedList(_assemblySweepStats.Keys))
                {
                    WriteSectionForAssembly(writer, assemblyName);
                }

                foreach (var type in _uncategorizedTable.Keys)
                {
                    writer.WriteLine("---------------------------------------------------");
                    writer.WriteLine(string.Format("{0} Removals:", type));
                    // The total counts every recorded string, duplicates included, because the
                    // list only ever has strings added to it.
                    writer.WriteLine(string.Format("  Total: {0}", _uncategorizedTable[type].Count));
                    writer.WriteLine("---------------------------------------------------");
                    foreach (var removed in ToSortedList(_uncategorizedTable[type]))
                    {
                        writer.WriteLine(removed);
                    }

                }

            }
        }

        /// <summary>
        /// Prints one assembly's counters, removed references and assembly and module attribute
        /// usages, then every modified type with its removed interfaces, attributes, fields and
        /// methods. Indentation shows the nesting: 4 spaces for types, 8 for members and for the
        /// interface and attribute lines under a type, and 10 for attributes under a member.
        /// </summary>
        void WriteSectionForAssembly(StreamWriter writer, string assemblyName)
        {
            var assemblySweepStats = _assemblySweepStats[assemblyName];
            var typesSorted = assemblySweepStats.ModifiedTypes.ToList();
            // List.Sort needs ModifiedType to be comparable; otherwise this throws
            // InvalidOperationException.
            typesSorted.Sort();

            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine("Assembly: " + assemblyName);
            writer.WriteLine("---------------------------------------------------");

            writer.WriteLine("Summary:");
            writer.WriteLine(string.Format("  Total Type Removals = {0}", assemblySweepStats.TypeRemovals.Count));
            writer.WriteLine(string.Format("    Nested = {0}", assemblySweepStats.TypeRemovalCounterNested));
            writer.WriteLine(string.Format("    Interfaces = {0}", assemblySweepStats.TypeRemovalCounterInterfaces));
            writer.WriteLine(string.Format("    Abstract Classes = {0}", assemblySweepStats.TypeRemovalCounterAbstractClass));
            writer.WriteLine(string.Format("    Generic Types = {0}", assemblySweepStats.TypeRemovalCounterWithGenerics));
            writer.WriteLine(string.Format("    Generic Interfaces = {0}", assemblySweepStats.TypeRemovalCounterInterfacesWithGenerics));
            writer.WriteLine(string.Format("    Generic Abstract Classes = {0}", assemblySweepStats.TypeRemovalCounterAbstractClassWithGenerics));
            writer.WriteLine(string.Format("    Attributes = {0}", assemblySweepStats.TypeRemovalCounterAttributes));
            writer.WriteLine(string.Format("  Total Field Removals = {0}", assemblySweepStats.TotalFieldsRemoved));
            writer.WriteLine(string.Format("  Total Method Removals = {0}", assemblySweepStats.TotalMethodsRemoved));
            writer.WriteLine(string.Format("  Total Interface Implementation Removals = {0}", assemblySweepStats.TotalInterfaceImplementationRemovalCounter));
            writer.WriteLine(string.Format("  Total Custom Attribute Usage Removals = {0}", assemblySweepStats.TotalCustomAttributeUsageRemovalCounter));
            writer.WriteLine(string.Format("    On Assembly = {0}", assemblySweepStats.TotalCustomAttributeUsagesOnAssemblyRemoved));
            writer.WriteLine(string.Format("    On Module = {0}", assemblySweepStats.TotalCustomAttributeUsagesOnModuleRemoved));
            writer.WriteLine(string.Format("    On Types = {0}", assemblySweepStats.TotalCustomAttributeUsagesOnTypesRemoved));
            writer.WriteLine(string.Format("    On Fields = {0}", assemblySweepStats.TotalCustomAttributeUsageRemovalFromFieldsCounter));
            writer.WriteLine(string.Format("    On Methods = {0}", assemblySweepStats.TotalCustomAttributeUsageRemovalFromMethodsCounter));

            writer.WriteLine(string.Format("  References Removed = {0}", assemblySweepStats.ReferencesRemoved.Count));
            foreach (var referenceRemoved in ToSortedList(assemblySweepStats.ReferencesRemoved))
            {
                writer.WriteLine("    " + referenceRemoved);
            }
            writer.WriteLine("---------------------------------------------------");

            // The assembly-level and module-level blocks print only when they are non-empty,
            // unlike the summary counters, which always print, even at 0.
            if (assemblySweepStats.AssemblyCustomAttributeUsages.Count > 0)
            {
                writer.WriteLine("Assembly:");
                foreach (var removedAttribute in ToSortedList(assemblySweepStats.AssemblyCustomAttributeUsages))
                {
                    writer.WriteLine("  ATTRIBUTE: " + removedAttribute);
                }
            }
            if (assemblySweepStats.ModuleCustomAttributeUsages.Count > 0)
            {
                writer.WriteLine("Module:");
                foreach (var removedAttribute in ToSortedList(assemblySweepStats.ModuleCustomAttributeUsages))
                {
                    writer.WriteLine("  ATTRIBUTE: " + removedAttribute);
                }
            }

            foreach (var type in typesSorted)
            {
                // Types that were removed entirely get the "- " marker. Types that only lost
                // members, interfaces or attributes print unmarked.
                writer.WriteLine(FormatTypeForLogging(assemblySweepStats, "    ", type));
                foreach (var iface in ToSortedList(type.RemovedInterfaceImplementations))
                {
                    writer.WriteLine("        INTERFACE: " + iface);
                }
                foreach (var attr in ToSortedList(type.RemovedCustomAttributeUsages))
                {
                    writer.WriteLine("        ATTRIBUTE: " + attr);
                }

                // OrderBy is a stable sort, so members sharing a ShortName keep their recorded
                // order.
                foreach (var field in type.ModifiedFields.OrderBy(f => f.ShortName))
                {
                    // field.Removed decides the marker, so a field that only lost an attribute is
                    // listed unmarked, with its ATTRIBUTE lines below it.
                    writer.WriteLine(FormatMemberForLogging(field, "        ", field.Removed));
                    foreach (var attr in ToSortedList(field.RemovedCustomAttributeUsages))
                    {
                        writer.WriteLine("          ATTRIBUTE: " + attr);
                    }
                }

                foreach (var method in type.ModifiedMethods.OrderBy(m => m.ShortName))
                {
                    writer.WriteLine(FormatMemberForLogging(method, "        ", method.Removed));
                    foreach (var attr in ToSortedList(method.RemovedCustomAttributeUsages))
                    {
                        writer.WriteLine("          ATTRIBUTE: " + attr);
                    }
                }
            }
        }
        private SweepStats.ModifiedAssembly GetStats(AssemblyDefinition assemblyDefinition)
        {
            // The key is the simple assembly name, so two assemblies with the same simple name but
            // different versions share one entry.
            return GetStats(assemblyDefinition.Name.Name);
        }

        private SweepStats.ModifiedAssembly GetStats(MemberReference member)
        {
            // Reaches the assembly through the member's module, so the member must still belong to
            // a module. The DeclaringType calls in CustomAttributeUsageRemoved resolve here
            // because TypeDefinition is a MemberReference.
            return GetStats(member.Module.Assembly.Name.Name);
        }

        /// <summary>
        /// Get-or-create: the first lookup for a name inserts an empty ModifiedAssembly, so even a
        /// lookup that records nothing adds the assembly to the report.
        /// </summary>
        private SweepStats.ModifiedAssembly GetStats(string assemblyName)
        {
            SweepStats.ModifiedAssembly assemblyCounter = null;
            if (!_assemblySweepStats.TryGetValue(assemblyName, out assemblyCounter))
            {
                _assemblySweepStats[assemblyName] = assemblyCounter = new SweepStats.ModifiedAssembly(assemblyName);
            }
            return assemblyCounter;
        }

        /// <summary>
        /// Splices the prefix into the tail of the indent. For example, a 4-space indent with the
        /// prefix "- " gives "  - " followed by the type, keeping the name in the same column as
        /// unmarked types. The indent must be at least as long as the prefix.
        /// </summary>
        static string FormatTypeForLogging(SweepStats.ModifiedAssembly stats, string indent, SweepStats.ModifiedType typeName)
        {
            if (stats.TypeRemovals.Contains(typeName))
            {
                return string.Format("{0}{1}{2}", indent.Substring(0, indent.Length - EntireTypeRemovedLoggingPreFix.Length), EntireTypeRemovedLoggingPreFix, typeName);
            }

            return string.Format("{0}{1}", indent, typeName);
        }

        /// <summary>
        /// Same splice for members: the 8-space indent becomes 6 spaces followed by "- ".
        /// </summary>
        static string FormatMemberForLogging(SweepStats.ModifiedMember memberName, string indent, bool removedEntirely)
        {
            if (removedEntirely)
            {
                return string.Format("{0}{1}{2}", indent.Substring(0, indent.Length - EntireMemberRemovedLoggingPreFix.Length), EntireMemberRemovedLoggingPreFix, memberName);
            }

            return string.Format("{0}{1}", indent, memberName);
        }

        /// <summary>
        /// Copies before sorting so the caller's collection is never reordered. Sort uses T's
        /// default comparer, so T must be comparable, and strings sort by the current culture's
        /// rules.
        /// </summary>
        static ICollection<T>  ToSortedList<T>(IEnumerable<T> collection)
        {
            List<T> copy = collection.ToList();
            copy.Sort();
            return copy;
        }

        /// <summary>
        /// Maps each assembly's simple name to its accumulated stats; entries are added only
        /// through GetStats.
        /// </summary>
        readonly Dictionary<string, SweepStats.ModifiedAssembly> _assemblySweepStats = new Dictionary<string, SweepStats.ModifiedAssembly>();
        /// <summary>
        /// Maps the runtime type of each uncategorized element to the ToString text of every such
        /// element, kept in the order they arrived.
        /// </summary>
        readonly Dictionary<System.Type, List<string>> _uncategorizedTable = new Dictionary<System.Type, List<string>>();
    }
}
