/*
 * Describes one protected POS executable by canonical path and lowercase SHA-256 hex.
 */
namespace Belvoza.PosControl;
record Binding(string Path,string Sha256);
