using System.Runtime.CompilerServices;

// The tests drive the internal RdfEditorController as the page does.
[assembly: InternalsVisibleTo("Tests")]
