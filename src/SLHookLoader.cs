namespace SLHook {
    public static class SLHookLoader {
        /**
         * Start the hook: called by the loading side on the page's UI thread.
         * @param pid process id that names the SLHook channel
         */
        public static void Inject(long pid, Parameters parameters) {
            new SLHookHandler(parameters).Inject(pid);
        }
    }
}
