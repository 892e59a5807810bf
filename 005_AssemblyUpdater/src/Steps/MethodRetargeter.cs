using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Replaces method calls in order to emulate hooking relevant methods.
    /// When an instruction member reference to a method matching a MethodRetarget configuration
    /// entry is encountered, the method call is replaced with a call to the new method which is
    /// expected to take the two arguments of the original method with an additional argument,
    /// of the type the method was originally being invoked on, inserted between them.
    /// 
    /// e.g., Original: public int Method (A, B), becomes New: Method (A, Receiver, B)
    /// 
    /// </summary>
    public class MethodRetargeter : MemberReferenceReplacer
    {
        /// <summary>
        /// Queues a rewrite of one call site so that the receiver is passed as the middle argument
        /// of the replacement; the model is not edited during the visit.
        /// </summary>
        protected override void ApplyReplacement(MethodReference methodReference,
            MemberReferenceReplacementConfig configuredReplacement, Context context,
            MethodReference replacement, Mono.Cecil.Cil.Instruction inst)
        {
            PostProcessors.Add(() =>
            {
                MethodBody methodBody = MethodBodyFrom(context);
                MethodDefinition replacementResolved = replacement.Resolve();
                // Only instance calls that are being redirected to a static method are rewritten;
                // any other pairing leaves the instruction untouched.
                if (!methodReference.HasThis || !replacementResolved.IsStatic) return;
                ILProcessor il = methodBody.GetILProcessor();

                // Arguments come off the stack last first, so args[0] holds the final parameter
                // and args[1] the one before it; this assumes exactly two parameters.
                List<VariableDefinition> args = PopArgumentsFromStack(methodReference, inst, il);
                // The receiver is stored only after both arguments, because it sits beneath them
                // on the evaluation stack.
                VariableDefinition callTarget = PopCallTargetReferenceFromStack(methodReference, inst, il);

                // Reloads as (first argument, receiver, second argument), since args is in reverse
                // parameter order.
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, args[1]));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, callTarget));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, args[0]));

                // The replacement can live in another module, so it is imported before it becomes
                // the call operand.
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
                // An instance call is usually a callvirt, which cannot call a static method.
                inst.OpCode = OpCodes.Call;
                updateContext.Listener.Log(LogLevel.Info, "Member reference to '{0}' replaced with '{1}' in method '{2}'.", 
                        methodReference.FullName, replacementResolved.FullName, methodBody.Method.FullName);
            });
        }

        private static VariableDefinition PopCallTargetReferenceFromStack(MethodReference methodReference,
            Mono.Cecil.Cil.Instruction inst, ILProcessor il)
        {
            return PopFromStackStoringInLocalVar(methodReference.DeclaringType, inst, il, "newTarget");
        }

        private static List<VariableDefinition> PopArgumentsFromStack(MethodReference methodReference,
            Mono.Cecil.Cil.Instruction inst, ILProcessor il)
        {
            List<VariableDefinition> localVars = new List<VariableDefinition>();
            // Parameters are walked in reverse because each stloc takes the current top of the
            // stack, which holds the last pushed argument.
            foreach (ParameterDefinition p in methodReference.Parameters.Reverse())
            {
                VariableDefinition local = PopFromStackStoringInLocalVar(p.ParameterType, inst, il);
                localVars.Add(local);
            }

            return localVars;
        }

        /// <summary>
        /// Each call adds a new local to the body and inserts a store before the given instruction;
        /// varName is never applied to the local.
        /// </summary>
        private static VariableDefinition PopFromStackStoringInLocalVar(TypeReference variableType, Mono.Cecil.Cil.Instruction insertionPoint, ILProcessor il, string varName = null)
        {
            var local = new VariableDefinition(variableType);
            il.Body.Variables.Add(local);
            il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, local));
            return local;
        }

        protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
        {
            get { return updateContext.Configuration.MethodRetargets; }
        }
    }
}
