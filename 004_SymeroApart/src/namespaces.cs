// Namespaces that files of the program import and that hold nothing the program uses.
namespace Common.Utilities { }
namespace Data.Repositories { }
namespace Entities.DTOs.Building { }
namespace Services.Common { }
namespace Symero.Apart.Services.Dtos { }
namespace Common.ListFilter { }
namespace Common.Paging { }
namespace Common.WebApplicationFramework { }
namespace Symero.Apart.Domain.Wallet { }
namespace Common.Extensions { }
namespace Infrastructure { }
namespace Data.Contracts { }
namespace Symero.Apart.Domain.FeatureAllowance.CustomSms { }
namespace Symero.Apart.Services.ShortLink.Models { }
namespace Symero.Apart.Utility.Extentions { }
namespace Symero.Apart.Services.Models.PaymentGateway { }
namespace Symero.Apart.Presentation.Models.Financial { }
namespace Symero.Apart.Presentation.Models.User { }
namespace Symero.Apart.Services.Setting { public static class SiteSetting { } }
