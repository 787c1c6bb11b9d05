/*
 * Counts the T-states of a frame and adds the ZX Spectrum 48K's contention: while the ULA draws
 * the screen, an access to 0x4000-0x7FFF, and an I/O cycle on a port that the ULA decodes, waits.
 */
namespace QuariZo.Z80Cpu;

/// <summary>
/// Z80 charges every access here; Run ends when IsFrameComplete and takes interrupts while
/// IsInterruptWindow.
/// </summary>
public class Clock
{
    /// <summary>
    /// The tick of the frame at which the first screen line starts to be fetched.
    /// </summary>
    private const int ContentionStart = 14335;
    private const int LineTicks = 224;
    private const int ScreenLines = 192;
    /// <summary>
    /// Only the first 128 T-states of each line fetch screen bytes; the border and retrace that
    /// follow do not wait.
    /// </summary>
    private const int ScreenLineTicks = 128;
    /// <summary>
    /// The 48K holds its interrupt line for the first 32 T-states of a frame.
    /// </summary>
    private const int InterruptTicks = 32;

    /// <summary>
    /// Indexed by (tick - 14335) mod 8 within a screen line's fetches.
    /// </summary>
    private static readonly int[] Delays = [6, 5, 4, 3, 2, 1, 0, 0];

    private int _frameTicks;

    /// <summary>
    /// The T-states elapsed in the current frame.
    /// </summary>
    public int Ticks { get; private set; }

    public bool IsFrameComplete => Ticks >= _frameTicks;

    public bool IsInterruptWindow => Ticks < InterruptTicks;

    /// <summary>
    /// The wait at the current tick for a contended access, 0 outside the screen's fetches.
    /// </summary>
    private int Delay
    {
        get
        {
            var tick = Ticks - ContentionStart;

            if (tick < 0 || tick >= ScreenLines * LineTicks || tick % LineTicks >= ScreenLineTicks)
            {
                return 0;
            }

            return Delays[tick % 8];
        }
    }

    private static bool IsContended(ushort address) => address is >= 0x4000 and <= 0x7FFF;

    public void AddTicks(int ticks) => Ticks += ticks;

    /// <summary>
    /// count times, the delay for address at the current tick, then ticks. A read pays
    /// (address, 1, 0) before its 3 ticks; a taken JR pays (pc, 5, 1).
    /// </summary>
    public void AddMemoryContention(ushort address, int count, int ticks)
    {
        for (var i = 0; i < count; i++)
        {
            if (IsContended(address))
            {
                Ticks += Delay;
            }

            Ticks += ticks;
        }
    }

    /// <summary>
    /// The first T-state of an I/O cycle, delayed when the port's high byte is 0x40 to 0x7F.
    /// </summary>
    public void AddPortPreContention(ushort port) => AddMemoryContention(port, 1, 1);

    /// <summary>
    /// The last 3 T-states of an I/O cycle. The ULA answers every even port, so those wait once
    /// whatever the high byte; an odd port with a contended high byte waits before each T-state.
    /// </summary>
    public void AddPortPostContention(ushort port)
    {
        if ((port & 1) == 0)
        {
            Ticks += Delay + 3;
        }
        else if (IsContended(port))
        {
            AddMemoryContention(port, 3, 1);
        }
        else
        {
            Ticks += 3;
        }
    }

    /// <summary>
    /// Starts a frame of frameTicks. The ticks by which the last instruction ran past the previous
    /// frame's end carry over; a frame stopped early, at a breakpoint, leaves the new one at 0.
    /// </summary>
    public void NewFrame(int frameTicks)
    {
        Ticks = IsFrameComplete ? Ticks - _frameTicks : 0;
        _frameTicks = frameTicks;
    }
}
