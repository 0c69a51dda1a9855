/*
 * An Autofac module that traces each resolve as an indented tree through Trace. Preparing writes a
 * Resolving line and deepens the indent; Activating restores the indent and writes an Activating
 * line.
 */
using System.Diagnostics;
using Autofac;
using Autofac.Core;

namespace Flashback.UI.Utils
{
	public class AutofacLogRequestModule : Module
	{
		public static int depth;

		protected override void AttachToComponentRegistration(IComponentRegistry componentRegistry, IComponentRegistration registration)
		{
			registration.Preparing += RegistrationOnPreparing;
			registration.Activating += RegistrationOnActivating;
			base.AttachToComponentRegistration(componentRegistry, registration);
		}

		private string GetPrefix()
		{
			return new string('-', depth*2);
		}

		private void RegistrationOnPreparing(object sender, PreparingEventArgs preparingEventArgs)
		{
			Trace.WriteLine(string.Format("{0}Resolving  {1}", GetPrefix(), preparingEventArgs.Component.Activator.LimitType));
			depth++;
		}

		private void RegistrationOnActivating(object sender, ActivatingEventArgs<object> activatingEventArgs)
		{
			// Decrementing before writing lines each Activating up with its Resolving. For A
			// needing B the output is: Resolving A, --Resolving B, --Activating B, Activating A.
			depth--;
			Trace.WriteLine(string.Format("{0}Activating {1}", GetPrefix(), activatingEventArgs.Component.Activator.LimitType));
		}
	}
}
