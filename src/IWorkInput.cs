/*
 * Accepts work input; the contravariant T lets a base-type consumer take derived inputs.
 */
namespace Frontend;

public interface IWorkInput<in T> {
  void SetInput(T input);
}
