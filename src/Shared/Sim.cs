/*
 * Names the simulators a download can target, each fetching its own build.
 */
namespace Shared;

/// <summary>
/// Download sends sim=2020 for Msfs2020 and 2024 otherwise.
/// </summary>
public enum Sim { Msfs2020, Msfs2024 }
