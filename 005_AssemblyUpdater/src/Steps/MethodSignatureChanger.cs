/*
 * Drops configured arguments from matching method calls. For each call, calli or callvirt
 * instruction whose target matches a signature-change entry, a deferred action stores every
 * argument from the evaluation stack into new locals and reloads only the kept ones, in their
 * original order. It then points the call at the same method with those parameters removed. The
 * rewrite runs as a post-processor, so the IL and parameter lists are edited only after visiting
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            if (context.Role != Role.MethodCall) return;
            MemberReferenceSpec candidate = methodReference.AsReferenceSpec();

            MethodSignatureChangeConfig config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(
                c =>
                    c.Source.Matches(candidate));
            if (config == null) return;
            Instruction ilCall = (Instruction) context.Data;
            if (ilCall.OpCode.Code != Code.Call && ilCall.OpCode.Code != Code.Calli && ilCall.OpCode.Code != Code.Callvirt)
            {
                return;
            }

            updateContext.RequireUpdate = true;

            PostProcessors.Add(() =>
            {
                MethodReference fixedMethodReference = methodReference.Clone();
                // Indices are removed from highest to lowest so that each RemoveAt leaves the
                // lower indices in place; e.g. removals {0, 2} on (a, b, c) remove c and then a,
                // leaving (b).
                List<int> removalIndices = config.Removals.OrderBy(i => i).Reverse().ToList();
                foreach (int removalIndex in removalIndices)
                {
                    fixedMethodReference.Parameters.RemoveAt(removalIndex);
                }
                MethodBody parentMethodBody = ((MethodDefinition) context.Parent.Data).Body;
                ILProcessor parentIL = parentMethodBody.GetILProcessor();
                List<VariableDefinition> restore = new List<VariableDefinition>();
                // The last argument is on top of the stack, so storing from the last parameter
                // down fills restore in reverse. For (a, b, c) with removal 1 it stores c, b, a
                // and restore holds c, a, which the next loop reloads as a, c.
                for (int i = methodReference.Parameters.Count - 1; i >= 0; i--)
                {
                    var restoreNeeded = new VariableDefinition(methodReference.Parameters[i].ParameterType);
                    parentMethodBody.Variables.Add(restoreNeeded);
                    parentIL.InsertBefore(ilCall, parentIL.Create(OpCodes.Stloc, restoreNeeded));
                    if (!removalIndices.Remove(i))
                    {
                        restore.Add(restoreNeeded);
                    }
                }

                foreach (var arg in restore.AsEnumerable().Reverse())
                {
                    parentIL.InsertBefore(ilCall, parentIL.Create(OpCodes.Ldloc, arg));
                }

                MethodDefinition fixedResolved = fixedMethodReference.Resolve();
                if (fixedResolved == null) {
                    throw new Exception($"Failed to resolve method after removing arguments. Original: {methodReference}, Updated: {fixedMethodReference}");
                }
                ilCall.Operand = fixedMethodReference;
            });
        }
    }
}
