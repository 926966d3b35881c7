using System.Runtime.CompilerServices;

// The tests check record definition files against the internal RecordDefinition.
[assembly: InternalsVisibleTo("Tests")]
