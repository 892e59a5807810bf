/*
 * Rewrites calls to configured property getters into calls to a generic GetComponent<T>() defined
 * on the getter's declaring type, with the getter's return type as T. Visit matches each called
 * method against the PropertiesToReplace entries, builds the generic instance, imports it into the
 * main module and puts it in place of the call instruction's operand. It then logs the change and
 * reports the entry's update round.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class ReplacePropertyGetWithGenericMethod : AssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var reference = methodReference.AsReferenceSpec();

            var propertyGetReplacementConfig = updateContext.Configuration.PropertiesToReplace
                .SingleOrDefault(c => MemberToReplaceFor(c, "get_" + c.Source.MemberName).Matches(reference));
            if (propertyGetReplacementConfig == null)
                return;

            var instruction = (Mono.Cecil.Cil.Instruction) context.Data;

            // Only the operand is swapped and the opcode is kept; importing makes the reference
            // usable from the module being rewritten.
            instruction.Operand = updateContext.Assembly.MainModule.ImportReference(GetGetComponentMethodFor(methodReference));

            var locationMember = (MethodDefinition) context.Parent.Data;

            updateContext.Listener.Log(LogLevel.Trace, "Property access to '{0}' in '{1}' replaced with '{2}'.",
                methodReference.FullName, locationMember.FullName, instruction.Operand);
            ReportUpdateApplied(propertyGetReplacementConfig.ForceUpdateRound);
        }

        private GenericInstanceMethod GetGetComponentMethodFor(MethodReference originalMethod)
        {
            var declaringType = originalMethod.DeclaringType.Resolve();
            // A missing generic GetComponent leads to the exception below; more than one generic
            // overload makes SingleOrDefault throw.
            var getComponentMethodOnDeclaringType = declaringType.Methods
                .SingleOrDefault(m => m.Name == "GetComponent" && m.HasGenericParameters);

            if (getComponentMethodOnDeclaringType == null)
            {
                throw new Exception("Cannot find method GetComponent<T>() on " + declaringType.FullName);
            }

            var method = new GenericInstanceMethod(getComponentMethodOnDeclaringType);
            // For example, a getter returning Rigidbody becomes GetComponent<Rigidbody>().
            method.GenericArguments.Add(originalMethod.ReturnType);
            return method;
        }

        private static MemberReferenceSpec MemberToReplaceFor(PropertyGetReplacementConfig config, string propertyGetterMethod)
        {
            return new MemberReferenceSpec(new TypeReferenceSpec(config.Source.DeclaringType), propertyGetterMethod,
                config.Source.ElementType, false);
        }
    }
}
