namespace FaceDetection
{
    public static class Program
    {
        /// <summary>
        /// Entry point; runs training.
        /// </summary>
        public static void Main()
        {
            Trainer.Train();
        }
    }
}
