// Test classes run one after another: libgdiplus (fonts) and Mono's WinForms are not safe to use
// from two threads at once, and forms built by two classes in parallel crash the runner (SIGSEGV in
// GdipGetFontHeightGivenDPI) now and then.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
