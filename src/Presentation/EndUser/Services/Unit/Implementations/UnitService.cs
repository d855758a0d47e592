/*
 * Manages costs recorded for a resident of a unit, their image attachments, and the deletion of
 * units. Each cost is tied to one unit and one user, and reads and uploads match on that user id,
 * so a user reaches only the costs filed under them. Attachments are written to a per-user folder,
 * and only the relative path, user id / file name, is kept on the cost. The two read methods add
 * the storage prefix when they build responses. DeleteUnitAsync removes the unit's payments before
 * the unit itself.
 */
using System.ComponentModel.DataAnnotations;
using Common;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.EndUser.Services.Unit.Contracts;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models.Unit;


namespace Symero.Apart.Presentation.EndUser.Services.Unit.Implementations;

public class UnitService : IUnitService, IScopedDependency
{
    private readonly IRepository<ResidentCostForUnit> _residentCostForUnitRepository;
    private readonly IRepository<Domain.Building.Unit> _unitRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;

    public UnitService(IRepository<ResidentCostForUnit> residentCostForUnitRepository, IRepository<Domain.Building.Unit> unitRepository, IRepository<UserPayment> userPaymentRepository)
    {
        _residentCostForUnitRepository = residentCostForUnitRepository;
        _unitRepository = unitRepository;
        _userPaymentRepository = userPaymentRepository;
    }

    public async Task<Guid> SetResidentCostForUnitAsync(SetResidentCostForUnitAsyncServiceRequest model, CancellationToken cancellationToken)
    {
        var unit = await _unitRepository.Table.Include(p=>p.Building)
            .ThenInclude(p=>p.Managers).Include(p => p.Residents).ThenInclude(p => p.User).Where(p => p.Id ==model.UnitId).FirstOrDefaultAsync(cancellationToken);
        
        // The target user must be one of the unit's residents. A missing unit and a non-resident
        // get the same error. Price, dates, cost type and description are stored as sent.
        if (unit is null || unit.Residents.All(p => p.UserId != model.UserId))
        {
            throw new Common.Exceptions.BadRequestException("شماره واحد معتبر نمی باشد");
        }
        
        
        var residentCostForUnit = new ResidentCostForUnit
        {
            Price = model.Price,
            UnitId = model.UnitId,
            UserId = model.UserId,
            PaymentAtUtc = model.PaymentAtUtc,
            DeadlineAtUtc = model.DeadlineAtUtc,
            CostTypeId = model.CostTypeId,
            Description = model.Description,
            
        };
        await _residentCostForUnitRepository.AddAsync(residentCostForUnit, cancellationToken);

       return residentCostForUnit.Id;
    }

    public async Task<List<GetResidentCostForUnitServiceResponse>> GetAllResidentCostForUnitAsync(int userId, CancellationToken cancellationToken)
    {
        // Returns the user's costs across all units. No match gives an empty list.
        var costs = await _residentCostForUnitRepository.TableNoTracking.Where(p=>p.UserId==userId).ToListAsync(cancellationToken);
        var model = new List<GetResidentCostForUnitServiceResponse>();

        foreach (var cost in costs)
        {
            // A stored attachment such as 12/name.png becomes
            // BmsStorage/Content/ResidentCostForUnitAttachments/12/name.png, without the leading
            // backslash used when writing. A missing attachment stays null.
            model.Add(new GetResidentCostForUnitServiceResponse
            {
                Id = cost.Id,
                Description = cost.Description,
                CostTypeId = cost.CostTypeId,
                Price = cost.Price,
                UnitId = cost.UnitId,
                UserId = cost.UserId,
                DeadlineAtUtc = cost.DeadlineAtUtc,
                PaymentAtUtc = cost.PaymentAtUtc,
                AttachmentAddress = cost.AttachementAddress == null ? null: "BmsStorage/Content/ResidentCostForUnitAttachments/"  + cost.AttachementAddress
            });
        }
        

       return model;
   
    }
    
    public async Task<GetResidentCostForUnitServiceResponse> GetResidentCostForUnitByIdAsync(int userId, Guid id, CancellationToken cancellationToken)
    {
        // Filtering on user and id together means another user's cost id fails with the same
        // message as an unknown id.
        var cost = await
            _residentCostForUnitRepository.TableNoTracking.Where(p => p.UserId == userId && p.Id==id).FirstOrDefaultAsync(cancellationToken);

        if (cost is null)
        {
            throw new Common.Exceptions.BadRequestException("شماره هزینه معتبر نمی باشد");
        }

        return new GetResidentCostForUnitServiceResponse
        {
            Id = cost.Id,
            Description = cost.Description,
            CostTypeId = cost.CostTypeId,
            Price = cost.Price,
            UnitId = cost.UnitId,
            UserId = cost.UserId,
            DeadlineAtUtc = cost.DeadlineAtUtc,
            PaymentAtUtc = cost.PaymentAtUtc,
            AttachmentAddress = cost.AttachementAddress == null ? null : "BmsStorage/Content/ResidentCostForUnitAttachments/" + cost.AttachementAddress

        };

    }
    
   public async Task<bool> UploadAttachmentForResidentCostForUnitAsync(Guid residentCostForUnitId, int userId,
        IFormFile file,
        CancellationToken cancellationToken)
       {
           // The cost is found only if the user is a resident of the cost's unit, and that check
           // runs inside the query.
           var residentCostForUnit = await _residentCostForUnitRepository.Table.Include(p=>p.Unit)
               .FirstOrDefaultAsync(p => p.Id == residentCostForUnitId && p.Unit.Residents.Any(r => r.UserId == userId), cancellationToken);
           
           if (residentCostForUnit is null)
           {
               throw new Common.Exceptions.BadRequestException("شماره هزینه معتبر نمی باشد");
           }

           // The unit is then loaded again and the same resident check is repeated, with a
           // separate message for a missing unit.
           var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p=>p.Managers).Include(p => p.Residents).ThenInclude(p => p.User).Where(p => p.Id == residentCostForUnit.UnitId).FirstOrDefaultAsync(cancellationToken);
        
           if (unit is null || unit.Residents.All(p => p.UserId != userId))
           {
               throw new Common.Exceptions.BadRequestException("شماره واحد معتبر نمی باشد");
           }

           // The per-user folder is created even when no file is sent.
           var folderPath = Path.Combine(@"\BmsStorage", "Content", "ResidentCostForUnitAttachments", userId.ToString());
           if (!Directory.Exists(folderPath))
           {
               Directory.CreateDirectory(folderPath);
           }

           // With no file, ext is null, the type check is skipped and the method returns false. An
           // empty file also returns false.
           string ext = Path.GetExtension(file?.FileName);

           if (file is not null)
           {
               var allowedExtensions = new List<string>() { ".jpeg", ".jpg", ".png" };
               // The extension is lower-cased before the check, so .PNG passes. A file name with
               // no extension yields an empty string and is refused.
               if (!allowedExtensions.Contains(ext.ToLower()))
               {
                   throw new Common.Exceptions.BadRequestException("نوع فایل مجاز نمی باشد");

               }
           }

           if (file?.Length > 0)
           {

               // The name is the UTC time to the second, a dash and a random number between the
               // two seven-digit bounds, with the original extension appended below.
               var fileName = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") +
                              $"-{Symero.Apart.Utilities.Utilities.RandomGenerator.Generate(1000000, 9999999)}";

               var pathWithName = Path.Combine(folderPath, fileName + ext);

               // FileMode.Create overwrites a file of the same name. The bytes are saved exactly
               // as uploaded, with no resizing.
               await using Stream fileStream = new FileStream(pathWithName, FileMode.Create);
               await file.CopyToAsync(fileStream);
               // Only the relative path is stored, and it replaces any earlier attachment address
               // on this cost.
               residentCostForUnit.AttachementAddress = userId + "/" + fileName + ext;
               await _residentCostForUnitRepository.UpdateAsync(residentCostForUnit,cancellationToken);

               return true;
           }

           return false;
       }
   
           public async Task<Guid> GetBuildingIdByUnitIdAsync(Guid unitId,
               CancellationToken cancellationToken)
           {
               // No existence check is made, so unitId must refer to an existing unit for
               // BuildingId to be read.
               var unit = await _unitRepository.TableNoTracking.Where(p => p.Id == unitId)
                   .FirstOrDefaultAsync(cancellationToken);

               return unit.BuildingId;
           }

    public async Task DeleteUnitAsync(Guid id, string managerUserId, CancellationToken cancellationToken)
    {
        var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p => p.Managers)
            .Where(p => p.Id == id)
            .FirstOrDefaultAsync(cancellationToken);

        // A null managerUserId skips the manager check, so any existing unit can be deleted that
        // way. A missing unit and one the manager does not manage get the same error.
        if (unit == null || (managerUserId != null && !unit.Building.Managers.Any(p => p.UserId.ToString() == managerUserId)))
            throw new BadRequestException(Translate.invalid_unit);

        // Every payment of the unit is deleted, paid or unpaid, before the unit row itself.
        var paymentsUnit = await _userPaymentRepository.Table.Where(p => p.UnitId == id).ToListAsync(cancellationToken);

        if (paymentsUnit.IsAny())
            await _userPaymentRepository.DeleteRangeAsync(paymentsUnit, cancellationToken);
        
        await _unitRepository.DeleteAsync(unit, cancellationToken);
    }
 
}
