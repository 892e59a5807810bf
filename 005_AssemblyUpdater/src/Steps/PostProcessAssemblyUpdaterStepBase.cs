using System;
using System.Collections.Generic;
using APIUpdater.Framework;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// BaseClass for steps that modify the local Cecil model. Cecil should not be modified while it is iterating since each Model element references other model elements.
    /// Therefore, this base class allows subclasses to create a list of post processing actions, which will later modify the model when it is not being iterated anymore.
    /// </summary>
    public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
    {
        /// <summary>
        /// Runs the queued actions in the order they were added, once traversal has finished;
        /// actions queued while this runs would break the enumeration.
        /// </summary>
        public void PostProcess() {
            foreach (var postProcess in PostProcessors)
                postProcess();
        }

        protected IList<Action> PostProcessors {
            get {
                return postProcessors;
            }
        }

        private IList<Action> postProcessors = new List<Action>();
    }
}
