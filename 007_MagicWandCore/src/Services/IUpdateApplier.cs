/*
 * Applies an update described by an ApplyContext, reporting progress and returning an ApplyResult.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core.Services;

public interface IUpdateApplier
{
	Task<ApplyResult> ApplyAsync( ApplyContext context, IProgress<UpdateProgress>? progress, CancellationToken ct );
}
