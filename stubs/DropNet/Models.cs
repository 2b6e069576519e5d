// Stand-in for the DropNet models that DropBoxService reads (see DropNetClient.cs).
using System.Collections.Generic;

namespace DropNet.Models
{
    public class UserLogin
    {
        public string Token { get; set; }
    }

    public class AccountInfo
    {
        public string email { get; set; }
    }

    public class MetaData
    {
        public string Name { get; set; }
        public bool Is_Dir { get; set; }
        public bool Is_Deleted { get; set; }
        public long Bytes { get; set; }
        public List<MetaData> Contents { get; set; }
    }
}
