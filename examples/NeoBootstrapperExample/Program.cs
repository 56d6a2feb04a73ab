/*
 * Registers a Greeter under IGreeter in the shared ServiceContainer, then uses a view model built
 * on NotifyPropertyChangedBase. Setting InstallFolder raises PropertyChanged, and Greet resolves
 * IGreeter through GetService. The program then prints two ApplicationTexts.
 */
using System;
using NeoBootstrapperApp;
using NeoBootstrapperApp.Localization;
using NeoBootstrapperApp.Services;

namespace NeoBootstrapperExample
{
    public interface IGreeter
    {
        string Greet(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name)
        {
            return "Hello, " + name;
        }
    }

    public class InstallViewModel : NotifyPropertyChangedBase
    {
        private string m_InstallFolder;

        public string InstallFolder
        {
            get { return m_InstallFolder; }
            // OnPropertyChanged takes no argument; the tests show that the event still carries the
            // calling property's name, here InstallFolder.
            set { m_InstallFolder = value; OnPropertyChanged(); }
        }

        public string Greet(string name)
        {
            // The tests show GetService returning null for a type that is not registered, so this
            // call would throw unless IGreeter was added first.
            return GetService<IGreeter>().Greet(name);
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            ServiceContainer.Instance.AddService(typeof(IGreeter), new Greeter());

            var viewModel = new InstallViewModel();
            // The handler is attached before the property is set, so the change below is printed.
            viewModel.PropertyChanged += (sender, e) => Console.WriteLine("PropertyChanged: " + e.PropertyName);
            viewModel.InstallFolder = "/opt/product";

            Console.WriteLine("Service: " + viewModel.Greet("installer"));
            Console.WriteLine("Text: " + ApplicationTexts.Install);
            Console.WriteLine("Text: " + ApplicationTexts.SetupSuccessMessage);
        }
    }
}
