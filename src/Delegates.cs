/*
 * Callback signatures for upload progress, title changes and completion (error text, video URL).
 */
namespace FaceBookUpload
{
    public delegate void SetProgressValueDg(int value);
    public delegate void SetTitleDg(string title);
    public delegate void FinishedDg(string error, string videoUrl);
}
