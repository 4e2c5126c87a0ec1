/*
 * Marks an update as optional or required; Optional, being zero, is default.
 */
namespace Frontend;

public enum UpdateNecessity {
  Optional, Required
}
