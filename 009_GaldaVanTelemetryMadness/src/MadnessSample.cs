namespace GaldaVan.Telemetry.Madness;

/// <summary>One read of the pCARS2 shared memory. Speed in m/s, pedals 0..1, gear -1 / 0 / 1...</summary>
public readonly record struct MadnessSample(
	bool Connected,
	bool IsPlaying,
	bool IsPaused,
	double SpeedMs,
	double Throttle,
	double Brake,
	int Gear,
	double Rpm);
