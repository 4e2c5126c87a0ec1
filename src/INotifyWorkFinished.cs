/*
 * Declares a plain EventHandler event that implementers raise when their work has finished.
 */
using System;

namespace Frontend;

public interface INotifyWorkFinished {
  event EventHandler WorkFinished;
}
