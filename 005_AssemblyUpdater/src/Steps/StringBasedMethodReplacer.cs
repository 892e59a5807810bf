/*
 * Replaces calls to configured methods that take a type name as a string, choosing between two
 * rewrites. If a literal string is pushed right before the call and names a type that can be
 * resolved, the call becomes the same-named generic method instantiated with that type, and the
 * ldstr is removed. Otherwise IL is inserted so that the call goes to a same-named method on a
 * runtime helper class, which receives the receiver, a location string and the type name. Removing
 * and inserting instructions are queued as actions in PostProcessors rather than applied during
 * the visit.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class StringBasedMethodReplacer : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var reference = methodReference.AsReferenceSpec();

            var methodToReplace = updateContext.Configuration.StringBasedMethodsToReplace
                .SingleOrDefault(c => c.Source.Matches(reference));

            if (methodToReplace == null)
                return;

            // Only visits whose data is an instruction are rewritten; others are skipped.
            if (!(context.Data is Mono.Cecil.Cil.Instruction inst))
                return;

            var body = ((MethodDefinition)context.Parent.Data).Body;

            // Only a literal loaded directly before the call is considered; a name from a variable
            // or expression falls to the helper path.
            var directlyPrecedingLdstrOperand = inst.Previous.OpCode == OpCodes.Ldstr 
                ? ResolveTypeFromString(methodToReplace.TargetNamespace, (string)inst.Previous.Operand, methodReference, context) 
                : null;
            
            // Reported before branching, so both rewrites count as an applied update.
            ReportUpdateApplied(methodToReplace.ForceUpdateRound);
            if (directlyPrecedingLdstrOperand == null)
            {
                UpdateUnresolvedComponentType(methodReference, body, inst);
            }
            else
            {
                var method = new GenericInstanceMethod(ResolveGenericMethod(methodReference));
                var typeReference = directlyPrecedingLdstrOperand;

                method.GenericArguments.Add(typeReference);

                inst.Operand = updateContext.Assembly.MainModule.ImportReference(method);

                updateContext.Listener.Log(LogLevel.Trace, "Member reference to '{0}' replaced with '{1}' in method '{2}'.",
                    methodReference.FullName, method.FullName, body.Method.FullName);

                // The generic call no longer takes the string argument, so the ldstr that pushed
                // it must go; inst.Previous is read when the action runs.
                PostProcessors.Add(() => body.Instructions.Remove(inst.Previous));
            }
        }

        /// <summary>
        /// Before the call the stack holds the receiver and then the type-name string. The string
        /// is stored first and the receiver second. The receiver is then reloaded and String.Format
        /// builds "Assembly: {path} Method: {caller full name}" from a two-element array. Finally
        /// the string is reloaded, so the helper receives (receiver, location, typeName).
        /// </summary>
        private void UpdateUnresolvedComponentType(MethodReference methodReference, MethodBody body, Mono.Cecil.Cil.Instruction inst)
        {
            PostProcessors.Add(() =>
            {
                // Single throws unless the module references exactly one assembly named
                // UnityEngine.
                var unityCoreModule = updateContext.Assembly.MainModule.AssemblyReferences.Single(ar => ar.Name == "UnityEngine");
                var type = new TypeReference(ScriptUpdatingConstants.RuntimeHelperClass.Namespace,
                    ScriptUpdatingConstants.RuntimeHelperClass.Name, updateContext.Assembly.MainModule, unityCoreModule);

                var resolvedType = updateContext.Assembly.MainModule.ImportReference(type).Resolve();

                // The helper overload is picked by matching name and by its first parameter having
                // the original declaring type.
                var resolvedMethod = updateContext.Assembly.MainModule.ImportReference(resolvedType.Methods
                    .Single(m => m.Name == methodReference.Name &&
                                 m.Parameters[0].ParameterType.FullName == methodReference.DeclaringType.FullName));

                var returnTypeVariable = new VariableDefinition(methodReference.DeclaringType);
                body.Variables.Add(returnTypeVariable);

                var typeVariable = new VariableDefinition(TypeSystem.String);
                body.Variables.Add(typeVariable);

                var il = body.GetILProcessor();
                il.InsertBefore(inst, il.Create(OpCodes.Stloc, typeVariable));
                il.InsertBefore(inst, il.Create(OpCodes.Stloc, returnTypeVariable));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, returnTypeVariable));
                il.InsertBefore(inst, il.Create(OpCodes.Ldstr, "Assembly: {0} Method: {1}"));
                il.InsertBefore(inst, il.Create(OpCodes.Ldc_I4_2));
                // The array is typed string[] but is passed to Format's object[] parameter through
                // array covariance.
                il.InsertBefore(inst, il.Create(OpCodes.Newarr, TypeSystem.String));

                il.InsertBefore(inst, il.Create(OpCodes.Dup));
                il.InsertBefore(inst, il.Create(OpCodes.Ldc_I4_0));
                il.InsertBefore(inst, il.Create(OpCodes.Ldstr, updateContext.AssemblyPath));
                il.InsertBefore(inst, il.Create(OpCodes.Stelem_Ref));

                il.InsertBefore(inst, il.Create(OpCodes.Dup));
                il.InsertBefore(inst, il.Create(OpCodes.Ldc_I4_1));
                il.InsertBefore(inst, il.Create(OpCodes.Ldstr, body.Method.FullName));
                il.InsertBefore(inst, il.Create(OpCodes.Stelem_Ref));

                il.InsertBefore(inst, il.Create(OpCodes.Call, StringFormatMethod()));

                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, typeVariable));

                il.Replace(inst, il.Create(OpCodes.Call, resolvedMethod));

                updateContext.Listener.Log(LogLevel.Trace, "Member reference to '{0}' replaced with '{1}' in method '{2}'.",
                    methodReference.FullName, resolvedMethod.FullName, body.Method.FullName);
            });
        }

        private TypeReference ResolveTypeFromString(string configuredNamespace, string typeName, MethodReference methodReference, Context context)
        {
            var candidateScopes = CollectCandidateScopes(methodReference, context.Parent.Data as MethodDefinition).ToArray();

            // Tried in order: the string as written, then with "UnityEngine." prefixed, then
            // through the namespace-move entries. For example, "Rigidbody" is tried as "Rigidbody"
            // first and then as "UnityEngine.Rigidbody".
            return ResolveTypeFromStringInternal(configuredNamespace, typeName, candidateScopes) 
                   ?? ResolveTypeFromStringInternal(configuredNamespace, "UnityEngine." + typeName, candidateScopes)
                   ?? ResolveMovedTypeFromString(configuredNamespace, typeName, candidateScopes);
        }

        private TypeReference ResolveMovedTypeFromString(string configuredNamespace, string typeName, IMetadataScope[] resolutionScopes)
        {
            var matchingEntry = updateContext.Configuration.MoveToNamespace
                .FirstOrDefault(m => m.Source.QualifiedName == typeName);

            if (matchingEntry == null)
                return null;

            // Keeps the text after the last dot, so "Old.Ns.Foo" with target "New.Ns" becomes
            // "New.Ns.Foo"; without a dot, LastIndexOf gives -1 and the whole string is kept.
            var oldName = typeName.Substring(typeName.LastIndexOf('.') + 1);
            return ResolveTypeFromStringInternal(configuredNamespace, matchingEntry.Target + "." + oldName, resolutionScopes);
        }

        private TypeReference ResolveTypeFromStringInternal(string config, string typeName, System.Collections.Generic.IEnumerable<IMetadataScope> resolutionScopes)
        {
            var typeSpec = typeName.ParseType();
            // The scopes are tried in order and the first non-null result wins; because Select is
            // lazy, later scopes are not tried after a hit.
            return resolutionScopes.Select(scope => ResolveTypeReferenceIn(config, typeSpec, scope)).FirstOrDefault(resolved => resolved != null);
        }

        private System.Collections.Generic.IEnumerable<IMetadataScope> CollectCandidateScopes(MethodReference callee, MethodDefinition caller)
        {
            // The callee's scope comes first, then the scope of the calling method's type.
            yield return callee.DeclaringType.Scope;
            yield return caller.DeclaringType.Scope;
        }

        private MethodReference ResolveGenericMethod(MethodReference method)
        {
            var declaringType = method.DeclaringType.Resolve();

            // Returns null if there is no generic method of that name; more than one makes
            // SingleOrDefault throw.
            var getComponentMethod = declaringType.Methods
                .SingleOrDefault(m => m.Name == method.Name && m.HasGenericParameters);

            return getComponentMethod;
        }



        private TypeReference ResolveTypeReferenceIn(string configuredNamespace, TypeReferenceSpec typeSpec, IMetadataScope scope)
        {
            // First tries the parsed namespace. If that fails to resolve, the same entity name is
            // tried under the configured namespace. The result is null if neither resolves.
            var typeReference = new TypeReference(typeSpec.Namespace, typeSpec.EntityName,
                updateContext.Assembly.MainModule, scope);
            var resolved = typeReference.Resolve();
            if (resolved == null)
            {
                typeReference = new TypeReference(configuredNamespace, typeSpec.EntityName,
                    updateContext.Assembly.MainModule, scope);
                resolved = typeReference.Resolve();
            }

            return resolved;
        }

        private MethodReference StringFormatMethod()
        {
            // Selects String.Format(string, object[]) as the only two-parameter overload whose
            // second parameter is an array; Single throws otherwise.
            return updateContext.Assembly.MainModule.ImportReference(TypeSystem.String.Resolve().Methods
                .Single(m => m.Name == "Format" && m.Parameters.Count == 2 && m.Parameters[1].ParameterType.IsArray));
        }
    }
}
