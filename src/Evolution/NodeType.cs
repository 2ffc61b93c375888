/*
 * Node roles; GeneFactory assigns Input, Hidden and Output from these.
 */
namespace FaceDetection.Evolution
{
    public enum NodeType
    {
        RawInput,
        Input,
        Hidden,
        Output,
    }
}
