/*
 * Returns work output; the covariant T lets derived outputs serve as base-type results.
 */
namespace Frontend;

public interface IWorkOutput<out T> {
  T GetOutput();
}
