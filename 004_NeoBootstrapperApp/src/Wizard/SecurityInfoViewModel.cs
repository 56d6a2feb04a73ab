/*
 * An empty wizard view model that inherits property-change notification and service lookup.
 */
namespace NeoBootstrapperApp.Wizard
{
    public class SecurityInfoViewModel : NotifyPropertyChangedBase
    {
        public SecurityInfoViewModel()
        {
        }
    }
}
