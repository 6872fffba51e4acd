/*
 * Commits pending work through the unit of work and turns a failed or empty commit into an
 * exception, so a returned result means the save wrote at least one change.
 */
using LANBERO.Application.Interfaces.SQL;
using LANBERO.Domain.ValueObjects;
using LANBERO.Infrastructure.Common.Exceptions;

namespace LANBERO.Infrastructure.Common.Extensions;
public static class ResultExtensions
{
    public static async Task<Result> For(this Result source, ISqlUnitOfWork unitOfWork, object result)
    {
        var commit = await unitOfWork.SaveChangesAsync();

        VerifyCommit(commit);

        return Result.Success(result);
    }

    public static async Task<Result<T>> For<T>(this Result<T> source, ISqlUnitOfWork unitOfWork, T result)
    {
        var commit = await unitOfWork.SaveChangesAsync();

        VerifyCommit(commit);

        return Result<T>.Success(result);
    }

    public static async Task For(this Result result, ISqlUnitOfWork unitOfWork)
    {
        var commit = await unitOfWork.SaveChangesAsync();

        VerifyCommit(commit);
    }

    /// <summary>
    /// A failed commit whose Value is 1010 throws DuplicateItemException. Any other failure throws
    /// a plain Exception carrying the commit's message. A successful commit that reports 0 changes
    /// also throws, so every For overload either returns after a non-zero commit or throws.
    /// </summary>
    private static void VerifyCommit(Result<int> commit)
    {
        if (!commit.IsSuccess)
        {
            if (commit.Value == 1010)
                throw new DuplicateItemException(commit.ErrorMessage ?? "");

            throw new Exception(commit.ErrorMessage);
        }

        if (commit.Value == 0) throw new Exception("No changes was made");
    }
}
