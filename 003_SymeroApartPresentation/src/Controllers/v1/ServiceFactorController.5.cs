using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1
    {
    #region Service factor

    public partial class ServiceFactorController : BaseController
        {
        }

    #endregion
    }
