using Portal.Web.Models.SystemMgmt;

namespace Portal.Web.Models.MasterSetup;

/// <summary>Outlet page: a new outlet in one group, with the same fields and checks as the edit form.</summary>
public class CreateOutletViewModel : EditOutletViewModel
{
}
