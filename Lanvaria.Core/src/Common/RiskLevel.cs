/*
 * Declares three risk levels; Safe comes first, so it is the default value.
 */
namespace Lanvaria.Core.Common;

public enum RiskLevel { Safe, Decide, Risky }
