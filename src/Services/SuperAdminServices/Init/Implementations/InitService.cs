/*
 * Reads and writes the stored start-up values: app version, support phone, support link and
 * website link. GetInitAsync returns the first row it finds, or throws NotFoundException when the
 * table is empty. UpsertInitAsync creates that row on its first call and overwrites it after that.
 * Both methods work on whichever row the query returns first, so if more than one row exists, only
 * that row is read or changed. Each result is mapped to GetInitApiResponseModel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Exceptions;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Services.SuperAdminServices.Init.Contracts;
using Symero.Apart.Services.SuperAdminServices.Init.Models;

namespace Symero.Apart.Services.SuperAdminServices.Init.Implementations
{
    public class InitService:IInitService,IScopedDependency
    {
        private readonly IRepository<Domain.Init.Init> _initRepository;

        public InitService(IRepository<Domain.Init.Init> initRepository)
        {
            _initRepository = initRepository;
        }

        public async Task<GetInitApiResponseModel> GetInitAsync(System.Threading.CancellationToken cancellationToken)
        {
            // No ordering is applied, so with several rows, which one comes back is up to the
            // database.
            var init = await _initRepository.Table.FirstOrDefaultAsync(cancellationToken);
            if (init == null)
            {
                throw new NotFoundException("مقادیر اولیه یافت نشد");

            }
            return new GetInitApiResponseModel(init);

        }
        public async Task<GetInitApiResponseModel> UpsertInitAsync(UpsertInitDto dto, System.Threading.CancellationToken cancellationToken)
        {
            // Uses Table rather than TableNoTracking, so the loaded entity can be changed and
            // handed to UpdateAsync.
            var initEntity = await _initRepository.Table.FirstOrDefaultAsync(cancellationToken);

            if (initEntity == null)
            {
                // A new row gets only CreatedAtUtc; UpdatedAtUtc is left unset until a later
                // upsert.
                initEntity = new Domain.Init.Init
                {
                    AppVersion = dto.AppVersion,
                    SupportPhone = dto.SupportPhone,
                    SupportLink = dto.SupportLink,
                    WebsiteLink = dto.WebsiteLink,
                    CreatedAtUtc = DateTime.UtcNow
                };
                await _initRepository.AddAsync(initEntity, cancellationToken, true);
            }
            else
            {
                // Every field is overwritten from dto, null values included, so a dto that leaves
                // a field out clears that stored value.
                initEntity.AppVersion = dto.AppVersion;
                initEntity.SupportPhone = dto.SupportPhone;
                initEntity.SupportLink = dto.SupportLink;
                initEntity.WebsiteLink = dto.WebsiteLink;
                // CreatedAtUtc keeps its first value, and only UpdatedAtUtc moves on each later
                // upsert.
                initEntity.UpdatedAtUtc = DateTime.UtcNow;
                await _initRepository.UpdateAsync(initEntity, cancellationToken, true);
            }

            return new GetInitApiResponseModel(initEntity);
        }



    }
}
