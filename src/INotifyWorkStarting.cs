/*
 * Declares a plain EventHandler event that implementers raise before their work starts.
 */
using System;

namespace Frontend;

public interface INotifyWorkStarting {
  event EventHandler WorkStarting;
}
