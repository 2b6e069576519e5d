/*
 * Declares the operations a cloud provider service offers; none takes arguments, and only Connect
 * and Provides return a value.
 */
namespace CloudCom.CloudServices
{
    public interface ICloudService
    {
        void IsAuthorized();
        void RequestAuthenticationCode();
        void SetAuthenticationCode();
        void ResetConnection();
        string Connect();
        bool Provides();
        void List();
        void FileSize();
        void Delete();
        void Upload();
        void MakeDir();
        void Download();
        void Post();
    }
}
