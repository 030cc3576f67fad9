namespace Duo.Gui {
    /// <summary>
    /// The client settings of a Duo prompt.
    /// </summary>
    public class Configuration : ClientBaseConfiguration {
        private bool property_permitRememberAuthentication;
        public bool permitRememberAuthentication {
            get { return property_permitRememberAuthentication; }
            set { SetOrThrowIfReadOnly(ref property_permitRememberAuthentication, value); }
        }
    }
}
