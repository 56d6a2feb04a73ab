/*
 * Base for view models that raise INotifyPropertyChanged events, check property names only in
 * debug builds, and let subclasses fetch services from the shared container.
 */
using NeoBootstrapperApp.Services;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NeoBootstrapperApp
{
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected static TServiceContract GetService<TServiceContract>()
            where TServiceContract : class 
        {
            // Resolves through the singleton container, so every subclass shares the same
            // registrations.
            return ServiceContainer.Instance.GetService<TServiceContract>();
        }

        /// <summary>
        /// Conditional removes all calls in release builds, so the reflection check costs nothing
        /// there.
        /// </summary>
        [Conditional("DEBUG")]   
        [DebuggerStepThrough]  
        private void VerifyPropertyName(string propertyName) 
        {   
            // The indexer returns null for an unknown name, so a typo fails loudly while
            // debugging.
            if(TypeDescriptor.GetProperties(this)[propertyName] == null) Debug.Fail("Invalid property name: " + propertyName);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) 
        {
            VerifyPropertyName(propertyName);
            // Copying to a local means a handler removed after the null check cannot cause a null
            // invocation.
            var handler = PropertyChanged;
            if(handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
