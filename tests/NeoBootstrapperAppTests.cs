/*
 * Tests three parts of the bootstrapper. PropertyChanged carries the name of the property that set
 * it. GetService, reached through the nested ViewModel's static Find, returns a registered service
 * or null. Every public static string property of ApplicationTexts is non-empty.
 */
using System.Reflection;
using NeoBootstrapperApp;
using NeoBootstrapperApp.Localization;
using NeoBootstrapperApp.Services;
using Xunit;

namespace Tests
{
    public class NeoBootstrapperAppTests
    {
        private class ViewModel : NotifyPropertyChangedBase
        {
            private string m_Name;

            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// GetService is callable from a static member of a subclass, so Find only passes it
            /// through for the tests.
            /// </summary>
            public static T Find<T>() where T : class
            {
                return GetService<T>();
            }
        }

        public interface IRegistered { }

        private class Registered : IRegistered { }

        public interface INotRegistered { }

        [Fact]
        public void SettingAPropertyRaisesPropertyChangedWithItsName()
        {
            var viewModel = new ViewModel();
            string changed = null;
            viewModel.PropertyChanged += (sender, e) => changed = e.PropertyName;

            // The setter calls OnPropertyChanged without a name; the assertion below checks that
            // "Name" is still filled in.
            viewModel.Name = "x";

            Assert.Equal("Name", changed);
        }

        [Fact]
        public void GetServiceFindsWhatIsRegisteredAndNullOtherwise()
        {
            var service = new Registered();
            ServiceContainer.Instance.AddService(typeof(IRegistered), service);
            try
            {
                Assert.Same(service, ViewModel.Find<IRegistered>());
                // A type never registered gives null rather than an exception.
                Assert.Null(ViewModel.Find<INotRegistered>());
            }
            finally
            {
                // ServiceContainer.Instance is shared by everything in the process. Removing the
                // registration in finally keeps it from reaching other tests, even when an
                // assertion fails.
                ServiceContainer.Instance.RemoveService(typeof(IRegistered));
            }
        }

        [Fact]
        public void EveryApplicationTextHasAText()
        {
            foreach (PropertyInfo property in typeof(ApplicationTexts).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                // Properties that are not strings are skipped.
                if (property.PropertyType != typeof(string))
                {
                    continue;
                }
                // The property name is the failure message, so a failing run names the empty text.
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);
            }
        }
    }
}
