/*
 * Tells apart update failures that occur while downloading from those while launching.
 */
namespace Frontend;

public enum UpdateFailure {
  DownloadFailure, LaunchFailure
}
