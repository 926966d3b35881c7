using System.Runtime.CompilerServices;

// The tests drive the internal RdfEditorController.
[assembly: InternalsVisibleTo("Tests")]
