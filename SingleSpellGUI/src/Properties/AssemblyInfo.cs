using System.Runtime.CompilerServices;

// The tests check the payload the internal SpellToPayload builds.
[assembly: InternalsVisibleTo("Tests")]
