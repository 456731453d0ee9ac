using CommonServiceLocator;

namespace EventMonitorConfigTool.Utils
{
    /// <summary>
    /// Gives the views their view models, as registered by App.
    /// </summary>
    public static class ViewModelLocator
    {
        public static T Resolve<T>()
        {
            return ServiceLocator.Current.GetInstance<T>();
        }
    }
}
