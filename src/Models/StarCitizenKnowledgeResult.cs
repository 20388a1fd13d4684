/*
 * Immutable record pairing answer text with match counts and knowledge-pack details.
 */
namespace dorvonix.Models;

public sealed record StarCitizenKnowledgeResult(
    string Text,
    int LocalMatches,
    int WebMatches,
    string PackLabel,
    string PackPatch,
    string PackUpdated,
    bool PackLoaded
);
