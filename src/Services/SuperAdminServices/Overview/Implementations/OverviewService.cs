/*
 * Computes headline figures for the super-admin overview directly from the database.
 * GetSummaryAsync counts the rows in seven tables: users, units, buildings, building managers,
 * unit owners, unit residents and withdraw requests. GetTotalDebtsAsync sums the amounts of unpaid
 * user payments. Every query goes through TableNoTracking, since nothing is changed. The eight
 * repositories are injected once through the constructor and are only read afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Withdraw;
using Symero.Apart.Services.SuperAdminServices.Overview.Contracts;
using Symero.Apart.Services.SuperAdminServices.Overview.Models;
using Symero.Apart.Utility.Extensions.String;

namespace Symero.Apart.Services.SuperAdminServices.Overview.Implementations
{
    public class OverviewService:IOverviewService,IScopedDependency
    {
        private readonly IRepository<Entities.User> _userRepository;
        private readonly IRepository<Unit> _unitRepository;
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<BuildingManager> _buildingManagersRepository;
        private readonly IRepository<UnitOwner> _unitOwnerRepository;
        private readonly IRepository<UnitResident> _unitResidentRepository;
        private readonly IRepository<WithdrawRequest> _withdrawRequestRepository;
        private readonly IRepository<UserPayment> _userPaymentRepository;
        /// <summary>
        /// Stores each injected repository as it is given.
        /// </summary>
        public OverviewService(IRepository<Entities.User> userRepository,IRepository<Unit> unitRepository,
            IRepository<Building> buildingRepository,IRepository<BuildingManager> buildingManagersRepository,
            IRepository<UnitOwner> unitOwnerRepository,IRepository<UnitResident> unitResidentRepository,
            IRepository<WithdrawRequest> withdrawRequestRepository,IRepository<UserPayment> userPaymentRepository)
        {
            _userRepository = userRepository;
            _unitRepository = unitRepository;
            _buildingRepository = buildingRepository;
            _buildingManagersRepository = buildingManagersRepository;
            _unitOwnerRepository = unitOwnerRepository;
            _unitResidentRepository = unitResidentRepository;
            _withdrawRequestRepository = withdrawRequestRepository;
            _userPaymentRepository = userPaymentRepository;
        }
        /// <summary>
        /// Each count is awaited before the next one starts, because an EF Core DbContext does not
        /// allow concurrent queries, and running them in parallel on a shared context would throw.
        /// Because the counts are taken one at a time, they are not a single snapshot if rows
        /// change between queries.
        /// </summary>
        public async Task<OverviewGetSummaryServiceResponseModel> GetSummaryAsync()
        {
            // Each count covers a whole table with no filter, so every stored row is counted,
            // including any kept in an inactive state.
            return new OverviewGetSummaryServiceResponseModel()
            {
                AllUsersCount = await _userRepository.TableNoTracking.CountAsync(),
                AllUnitsCount = await _unitRepository.TableNoTracking.CountAsync(),
                AllBuildingsCount = await _buildingRepository.TableNoTracking.CountAsync(),
                AllBuildingManagersCount = await _buildingManagersRepository.TableNoTracking.CountAsync(),
                AllUnitOwnersCount = await _unitOwnerRepository.TableNoTracking.CountAsync(),
                AllUnitResidentsCount = await _unitResidentRepository.TableNoTracking.CountAsync(),
                AllWithdrawRequestsCount = await _withdrawRequestRepository.TableNoTracking.CountAsync(),
            };
        }

        /// <summary>
        /// Sums Amount over payments whose IsPaid is false. For example, unpaid amounts of 150 and
        /// 250 plus a paid 100 give 400. When there are no unpaid payments, EF Core returns 0 for a
        /// decimal sum.
        /// </summary>
        public async Task<decimal> GetTotalDebtsAsync()
        {
            return await _userPaymentRepository.TableNoTracking.Where(p => p.IsPaid == false)
                .SumAsync(p => p.Amount);
        }
    }
}
