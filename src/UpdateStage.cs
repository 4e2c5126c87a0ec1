/*
 * Names the two update stages, downloading and launching; Downloading is the default.
 */
namespace Frontend;

public enum UpdateStage {
  Downloading, Launching
}
