/*
 * Gender choices with fixed numbers; zero, the enum default, means not specified.
 */
namespace Solrovex.Kernel;

using System.ComponentModel;

public enum Genders
{
    [Description("Not specified")] NotSpecified = 0,
    Female = 1,
    Male = 2,
    Other = 3
}
