/*
 * Sparse weight vector whose entries are read by position, each with an id and a weight.
 */
namespace FaceDetection.Evolution
{
    public interface IVector
    {
        int Count { get; }

        int GetId(int index);
        double GetWeight(int index);
    }
}
