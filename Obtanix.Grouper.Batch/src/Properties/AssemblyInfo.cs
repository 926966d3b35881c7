using System.Runtime.CompilerServices;

// The GUI tools read record definition files through the internal RecordDefinition, and the
// tests check files against it.
[assembly: InternalsVisibleTo("SharedGUIResources")]
[assembly: InternalsVisibleTo("Tests")]
