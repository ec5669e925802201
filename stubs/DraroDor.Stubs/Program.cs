// Stand-in: starts the loopback replacement for Supabase, TMDB and OpenSubtitles (see StubServer).
// The address comes from --urls, for example --urls http://127.0.0.1:5080.
await new DraroDor.Stubs.StubServer().Build(args).RunAsync();
