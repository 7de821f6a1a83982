/*
 * Claims one area-quest target through an engine channel, using a reservation file so a target is
 * claimed at most once. Run checks the submit gate, creates the reservation, checks the gate again
 * and sends a "claim" step. It then polls "inspect" and the caller's claimed check. Refused claims
 * delete the reservation so a later run can retry.
 */
namespace ZentaTia.Engine.Cli;

internal static class AreaQuestClaim
{
    /// <summary>
    /// Any of the listed open failures, including an existing ChannelException, is rethrown with
    /// the code NAV_PRECONDITION_UNMET and the original message.
    /// </summary>
    internal static EngineChannel Bind(Func<EngineChannel> open)
    {
        try
        {
            return open();
        }
        catch (Exception exception) when (exception is ChannelException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            throw new ChannelException("NAV_PRECONDITION_UNMET", exception.Message, false);
        }
    }

    internal static Outcome Run(
        string directory,
        Target target,
        Func<string, string> step,
        Func<bool> claimed,
        Func<bool> canSubmit,
        Func<bool> cancelled,
        Action delay,
        TextWriter log)
    {
        if (!canSubmit())
        {
            return Outcome.Skipped;
        }

        var reservation = target.Reservation(directory);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(reservation)!);
            // FileMode.CreateNew throws if the file already exists, so creating it is the claim
            // itself: of two runs for the same target, only one gets past this point.
            using var stream = new FileStream(reservation, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            stream.Flush(true);
        }
        catch (IOException) when (File.Exists(reservation))
        {
            return Outcome.Skipped;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.WriteLine($"area-quest: cannot record target {target.Id}. {exception.Message}");
            return Outcome.Skipped;
        }

        // The gate may have closed while the file was being made, so the reservation is removed
        // rather than left blocking the target.
        if (!canSubmit())
        {
            Release(reservation, log);
            return Outcome.Skipped;
        }

        try
        {
            step("claim");
        }
        catch (ChannelException exception) when (exception.Code is "NAV_PRECONDITION_UNMET" or "CAPABILITY_DISABLED" or "PAYLOAD_INVALID" or "UNKNOWN_COMMAND" or "VERSION_MISMATCH")
        {
            Release(reservation, log);
            log.WriteLine($"area-quest: {target.Kind} target={target.Id} {exception.Code} {exception.Message}");
            return Outcome.Skipped;
        }
        catch (Exception exception) when (exception is ChannelException or IOException or InvalidOperationException)
        {
            log.WriteLine($"area-quest: {target.Kind} target={target.Id} dispatch unconfirmed. {exception.Message}");
        }

        var accepted = false;
        // accepted latches once inspect reports "succeeded", and after that only claimed() is
        // polled. delay runs after every pass that does not return or break, so 12 "pending"
        // results mean 12 delays and Uncertain.
        for (var attempt = 0; attempt < 12 && !cancelled(); attempt++)
        {
            try
            {
                if (!accepted)
                {
                    var status = step("inspect");
                    if (status == "failed")
                    {
                        break;
                    }

                    accepted = status == "succeeded";
                }

                if (accepted && claimed())
                {
                    return Outcome.Collected;
                }
            }
            catch (Exception exception) when (exception is ChannelException or IOException or InvalidOperationException)
            {
                log.WriteLine($"area-quest: {target.Kind} target={target.Id} readback unavailable. {exception.Message}");
            }

            delay();
        }

        // Reached when attempts run out, on cancellation, or on "failed". The reservation file
        // stays in place.
        return Outcome.Uncertain;
    }

    private static void Release(string path, TextWriter log)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.WriteLine("area-quest: cannot release the refused target. " + exception.Message);
        }
    }

    internal enum Outcome
    {
        Skipped,
        Collected,
        Uncertain,
    }

    internal readonly record struct Target(long AccountId, long Rotation, string Kind, int Difficulty, int Id)
    {
        public string Step(EngineChannel channel, string step)
            => channel.AreaQuestStep(AccountId, Rotation, Kind, Difficulty, Id, step);

        public string Reservation(string directory)
            => Path.Combine(directory, "quest-claims", FormattableString.Invariant($"{AccountId}-{Kind}-{Rotation}-{Difficulty}-{Id}"));
    }
}
