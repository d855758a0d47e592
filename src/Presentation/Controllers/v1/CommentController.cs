/*
 * Version 1 endpoints for reading and writing the comments users leave on a work, which is a
 * service factor, and on the worker who did it. Every action first resolves the calling user from
 * the identity's user id claim and rejects the request when no stored user matches. Reads filter
 * comments by worker, author, comment id or work, while writes only touch the caller's own factors
 * and comments. Creating, editing and deleting a comment each recompute the worker's ScoreAverage
 * from all comments stored for that worker and save it through the worker repository, so the
 * average follows every score change. Timestamps are taken in Asia/Tehran local time.
 */
using Asp.Versioning;
using Common.Exceptions;
using Common;
using WebFramework.Api;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Presentation.Models.Worker;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Domain.services;
using Entities;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class CommentController : BaseController
    {
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<Comment> _commentRepository;
        private readonly IRepository<Workers> _workerRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<ServiceFactor> _factorRepository;
        public CommentController(IRepository<Workers> workerRepository, IRepository<ServiceFactor> factorRepository, IRepository<Comment> commentRepository, IRepository<User> userRepository)
        {
            _commentRepository = commentRepository;
            _workerRepository = workerRepository;
            _factorRepository = factorRepository;
            _userRepository = userRepository;
            // Resolved once per controller instance. FindSystemTimeZoneById throws when the host's
            // time zone data has no "Asia/Tehran" entry, and the controller then cannot be
            // constructed.
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        }

        [HttpGet("Comment/Worker/{workerId}")]
        public async Task<IActionResult> GetCommentsByWorkerId([FromRoute] Guid workerId, CancellationToken cancellationToken)
        {
            #region check user
            // The caller is found by comparing each stored user id's string form with the claim
            // value, so the claim must hold the id in that same text format. A missing or
            // unmatched claim ends in BadRequestException with the user_not_found message.
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #endregion
            try
            {
                // Only WorkerId is filtered, so an unknown worker gives an empty list.
                var res = await _commentRepository.Table.Where(s => s.WorkerId == workerId).ToListAsync();
                return Ok(res);
            }
            catch (Exception ex)
            {
                throw;
            }
            
            
        }
        
        [HttpGet("Comment/User/{id}")]
        public async Task<IActionResult> GetCommentsByUserId([FromRoute] int id, CancellationToken cancellationToken)
        {
            #region check user
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #endregion

            // The int route id is matched against Comment.UserId, so this lists the comments
            // written by that user, who need not be the caller.
            var res = await _commentRepository.TableNoTracking.Where(s => s.UserId == id).ToListAsync();
            return Ok(res);
        }
        
        [HttpGet("Comment/{cmmntId}")]
        public async Task<IActionResult> GetCommentsById([FromRoute] Guid cmmntId, CancellationToken cancellationToken)
        {
            #region check user
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #endregion

            // The result is a list holding at most one comment, and it is empty when the id is
            // unknown.
            var res = await _commentRepository.TableNoTracking.Where(s => s.Id == cmmntId).ToListAsync();
            return Ok(res);
        }

        [HttpGet("Comment/Work/{workId}")]
        public async Task<IActionResult> GetCommentsByWorkId([FromRoute] Guid workId, CancellationToken cancellationToken)
        {
            #region check user
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #endregion

            var res = await _commentRepository.TableNoTracking.Where(s => s.WorkId == workId).ToListAsync();
            return Ok(res);
        }
            
        [HttpPost("Comment")]
        public async Task<IActionResult> CreateComments([FromBody] CreateCommentModel comment, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #region Check Work
            // The work must be a ServiceFactor owned by the caller. FactorStatus is included
            // because the worker is taken from its status entries below.
            var work = await _factorRepository.TableNoTracking
                .Include(f => f.FactorStatus)
                .FirstOrDefaultAsync(f => f.Id == comment.WorkId && f.UserId == user.Id);
            if (work == null)
            {
                throw new BadRequestException(Translate.invalid_factor_id);
            }
            #endregion
            var iranNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            // Among the status entries flagged IsTheLast, the newest by CreatedAtUtc supplies the
            // worker. For example, with flagged entries created at 10:00 and 11:00, the 11:00
            // entry's WorkerId is used. With no flagged entry, FirstOrDefault yields Guid.Empty.
            var workerId=work.FactorStatus.Where(s=>s.IsTheLast).OrderByDescending(s=>s.CreatedAtUtc).Select(s=>s.WorkerId).FirstOrDefault();
            // Guid.Empty means no current status entry names a worker, so the comment has nothing
            // to attach to and the request is rejected.
            if (workerId == Guid.Empty)
            {
                throw new BadRequestException(Translate.invalid_factor_status);
            }
            // A new comment starts with the Sent status and IsDeleted false. The worker and work
            // ids come from the stored factor, never from the request body.
            var newComment = new Comment()
            {
                UserId = user.Id,
                WorkerId = workerId,
                WorkId = work.Id,
                Status = (short)Statuses.Sent,
                Score = comment.Score,
                Description = comment.Description,
                CreatedAtUtc = iranNow,
                IsDeleted = false
            };
            var addedComment = await _commentRepository.AddAsync(newComment, cancellationToken);
            // Runs after the comment is added so its score is part of the worker's average. Each
            // score is cast to float so fractions are kept; for example, scores 4, 5 and 3 average
            // to 4.0.
            var scores = await _commentRepository.TableNoTracking.Where(s => s.WorkerId == workerId).Select(s => s.Score).ToListAsync();
            float averageScore = scores.Average(s => (float)s);
            // Loaded through the tracked Table so the changed ScoreAverage is written by
            // UpdateAsync.
            var worker = await _workerRepository.Table.Where(s => s.Id == workerId).FirstOrDefaultAsync(cancellationToken);
            worker.ScoreAverage = averageScore;
         
            await _workerRepository.UpdateAsync(worker, cancellationToken);
            return Ok(addedComment);
        }

        [HttpPut("Comment")]
        public async Task<IActionResult> UpdateComments([FromBody] UpdateCommentModel comment, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #region Check comment
            // Matches both the comment id and its author, so another user's comment is reported
            // the same way as a missing id.
            var storedComment = await _commentRepository.Table.FirstOrDefaultAsync(f => f.Id == comment.Id && f.UserId == user.Id);
            if (storedComment == null)
            {
                throw new BadRequestException(Translate.invalid_comment_id);
            }
            #endregion
            var iranNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            storedComment.Score = comment.Score;
            storedComment.Description = comment.Description;
            storedComment.UpdatedAtUtc = iranNow;
            await _commentRepository.UpdateAsync(storedComment, cancellationToken);

            // Recomputed only after the comment update, so the edited score replaces the old one
            // in the worker's average.
            var scores = await _commentRepository.TableNoTracking.Where(s => s.WorkerId == storedComment.WorkerId).Select(s => s.Score).ToListAsync();
            float averageScore = scores.Average(s => (float)s);
            var worker = await _workerRepository.Table.Where(s => s.Id == storedComment.WorkerId).FirstOrDefaultAsync(cancellationToken);
            worker.ScoreAverage = averageScore;

            await _workerRepository.UpdateAsync(worker, cancellationToken);

            return Ok(storedComment.Id);
        }

        
        [HttpPost("Comment/Status/{id}/{status}")]
        public async Task<IActionResult> ChangeStatus([FromRoute] Guid id, [FromRoute] short status, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #region Check comment
            // Only the comment's author can change its status, using the same combined id and
            // author lookup as editing.
            var storedComment = await _commentRepository.Table.FirstOrDefaultAsync(f => f.Id == id && f.UserId == user.Id);
            if (storedComment == null)
            {
                throw new BadRequestException(Translate.invalid_comment_id);
            }
            #endregion
            // The route value is stored as given.
            storedComment.Status =status;
            await _commentRepository.UpdateAsync(storedComment, cancellationToken);
            return Ok(storedComment);
        }

        [HttpDelete("Comment/{id}")]
        public async Task<IActionResult> DeleteComments([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(s => s.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_not_found);
            }
            #region Check comment
            var storedComment = await _commentRepository.Table.FirstOrDefaultAsync(f => f.Id == id && f.UserId == user.Id);
            if (storedComment == null)
            {
                throw new BadRequestException(Translate.invalid_comment_id);
            }
            #endregion
            await _commentRepository.DeleteAsync(storedComment, cancellationToken);

            // Read after the deletion so the removed comment's score drops out of the worker's
            // average.
            var scores =await _commentRepository.TableNoTracking.Where(s=>s.WorkerId == storedComment.WorkerId).Select(s=>s.Score).ToListAsync();
            // When the worker has no comments left, DefaultIfEmpty supplies a single 0, so Average
            // returns 0 instead of throwing on an empty sequence.
            float averageScore = scores.DefaultIfEmpty().Average(s => (float)s);
            var worker = await _workerRepository.Table.Where(s => s.Id == storedComment.WorkerId).FirstOrDefaultAsync(cancellationToken);
            worker.ScoreAverage = averageScore;
          
            await _workerRepository.UpdateAsync(worker, cancellationToken);

            // The entity loaded before the deletion is returned in the response body.
            return Ok(storedComment);
        }
    }
}
