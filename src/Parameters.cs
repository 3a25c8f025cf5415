namespace SLHook {
    /* what the loading side asks of the hook */
    public class Parameters {
        public bool EnableConsoleLogging { get; set; }
    }
}
