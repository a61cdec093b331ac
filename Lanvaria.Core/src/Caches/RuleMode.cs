/*
 * Declares four named modes; member order fixes their underlying integer values.
 */
namespace Lanvaria.Core.Caches;

public enum RuleMode
{
    Contents,
    Folder,
    RecycleBin,
    InfoOnly,
}
