namespace NeoBootstrapperApp.Services
{
    /// <summary>
    /// The one container that the view models ask for their services.
    /// </summary>
    public class ServiceContainer : System.ComponentModel.Design.ServiceContainer
    {
        private static readonly ServiceContainer s_Instance = new ServiceContainer();

        public static ServiceContainer Instance
        {
            get { return s_Instance; }
        }

        public TServiceContract GetService<TServiceContract>()
            where TServiceContract : class
        {
            return GetService(typeof(TServiceContract)) as TServiceContract;
        }
    }
}
