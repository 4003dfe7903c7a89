using System.Collections.Generic;
using Microsoft.AnalysisServices;

namespace GalnoTro
{
    /// <summary>
    /// A role of the analysis database, with its members and permissions, saved before the database
    /// is rebuilt and restored afterwards.
    /// </summary>
    public class UserSecurityRoles
    {
        public string MyRoleId;
        public string MyRoleName;
        public string MyRoleDesc;
        public RoleMemberCollection MyRoleMemberCollection;
        public DatabasePermission MyDatabasePermission;
        public bool MyAdminister;
        public DataSourcePermission MyDataSourcePermission;
        public Dictionary<string, CubePermission> myListCubePermissionCollection = new Dictionary<string, CubePermission>();
        public List<UserDimensionPermission> myListDimensionPermission = new List<UserDimensionPermission>();
    }

    /// <summary>
    /// A dimension permission of a role, recorded under the cube and cube-dimension names.
    /// </summary>
    public class UserDimensionPermission
    {
        public string MyCubeName;
        public string MyDimensionName;
        public DimensionPermission MyDimensionPermission;
    }
}
