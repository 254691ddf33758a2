using System.IO.MemoryMappedFiles;

namespace GaldaVan.Telemetry.Madness;

/// <summary>
/// Reads Project CARS 2 / Automobilista 2 shared memory (map $pcars2$). Both games expose a
/// pCARS2-compatible layout: mGameState - 2 playing / 3 paused, mSpeed - m/s, mRpm,
/// mBrake / mThrottle - 0..1, mGear - -1 reverse / 0 neutral / 1.. forward. Needs Options >
/// System > Shared Memory = "Project CARS 2".
/// </summary>
/// <remarks>
/// MMF-only reader with no Core dependencies. <see cref="TryAttach"/> opens the mapping
/// (false while the game is closed); <see cref="TryRead"/> returns false if the game closes
/// mid-read or the values keep changing between reads, and reports a disconnected sample when
/// the layout version is too low (the memory isn't ours). Calling
/// <see cref="Detach"/> releases the mapping without disposing the reader, so it can
/// re-attach to a new game instance.
/// </remarks>
public sealed class MadnessSharedMemoryReader : IDisposable
{
	/// <summary>
	/// Both games write this same map name, so the reader itself cannot tell which of them filled
	/// it.
	/// </summary>
	private const string MapName = "$pcars2$";
	private const int OffVersion = 0;    // uint mVersion
	private const int OffGameState = 8;    // uint mGameState
	/// <summary>
	/// Byte offsets into the pCARS2 layout. They must match the game's struct exactly, because a
	/// wrong offset still reads without error and just returns other data.
	/// </summary>
	private const int OffSpeed = 6848; // float mSpeed (m/s)
	private const int OffRpm = 6852; // float mRpm
	private const int OffBrake = 6860; // float mBrake 0..1
	private const int OffThrottle = 6864; // float mThrottle 0..1
	private const int OffGear = 6876; // int   mGear     -1 / 0 / 1..

	private const int GameStatePlaying = 2; // in game
	private const int GameStatePaused = 3; // paused

	private const uint MinExpectedVersion = 8;    // guard: ignore unrelated memory

	private MemoryMappedFile? _mmf;
	private MemoryMappedViewAccessor? _acc;

	public bool IsAttached => _acc is not null;

	/// <summary>Test-only seam: inject an accessor created over a private map with the same
	/// layout. Detaches any prior mapping first.</summary>
	internal void AttachForTest(MemoryMappedViewAccessor accessor)
	{
		// Drops any mapping opened earlier so its handles are not left open when the test accessor
		// replaces it.
		Detach();
		_acc = accessor;
	}

	/// <summary>Opens the shared memory if not already attached. Returns false when the game isn't running.</summary>
	public bool TryAttach()
	{
		// Calling this again while attached keeps the existing view instead of opening a second
		// one.
		if (IsAttached) return true;
		try
		{
			_mmf = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
			// A size of 0 maps the view from offset 0 to the end of the mapping.
			_acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
			return true;
		}
		catch (FileNotFoundException)
		{
			Detach();
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			// Detach clears a mapping that opened before the view failed, so IsAttached stays
			// false and the next call starts over.
			Detach();
			return false;
		}
		catch (PlatformNotSupportedException)
		{
			// Named maps exist only on Windows; elsewhere the game is never attachable.
			Detach();
			return false;
		}
	}

	public bool TryRead(out MadnessSample sample)
	{
		sample = default;
		if (_acc is null) return false;

		try
		{
			if (_acc.ReadUInt32(OffVersion) < MinExpectedVersion)
			{
				// Mapping exists but isn't ours - report not connected.
				sample = new MadnessSample(false, false, false, 0, 0, 0, 0, 0);
				// Returns true with Connected false, so the caller keeps the mapping and treats
				// the game as running rather than detaching.
				return true;
			}

			// Guard against torn reads: re-read speed and gear and retry up to 3 times.
			for (var attempt = 0; attempt < 3; attempt++)
			{
				var gameState = _acc.ReadUInt32(OffGameState);
				var speed = _acc.ReadSingle(OffSpeed);
				var rpm = _acc.ReadSingle(OffRpm);
				var brake = _acc.ReadSingle(OffBrake);
				var throttle = _acc.ReadSingle(OffThrottle);
				var gear = _acc.ReadInt32(OffGear);

				// Only speed and gear are re-read as the consistency check; the other fields may
				// still come from a different update.
				if (_acc.ReadSingle(OffSpeed) != speed || _acc.ReadInt32(OffGear) != gear) continue;

				var isPlaying = gameState == GameStatePlaying;
				var isPaused = gameState == GameStatePaused;
				sample = new MadnessSample(
					Connected: true,
					IsPlaying: isPlaying,
					IsPaused: isPaused,
					SpeedMs: speed,
					Throttle: throttle,
					Brake: brake,
					Gear: gear,
					Rpm: rpm);
				return true;
			}

			// After three mismatched attempts, false makes the provider detach and probe again.
			return false;
		}
		catch (Exception) // accessor/mapping torn down by the exiting game
		{
			return false;
		}
	}

	/// <summary>Releases the mapping (game closed / process changed). The reader can attach again.</summary>
	public void Detach()
	{
		// The accessor is disposed before the file it views.
		_acc?.Dispose();
		_acc = null;
		_mmf?.Dispose();
		_mmf = null;
	}

	public void Dispose() => Detach();
}
