/*
 * Starts the stand-in for the remote translation APIs; see TranslationApiStandIn.
 */
TranslationApi.TranslationApiStandIn.Build(args).Run();
