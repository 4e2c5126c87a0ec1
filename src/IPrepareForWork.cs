/*
 * Declares a single parameterless method that implementers use to prepare for work.
 */
namespace Frontend;

public interface IPrepareForWork {
  void PrepareForWork();
}
