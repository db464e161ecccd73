/*
 * Report kinds None, Input, Output and Feature, numbered from zero.
 */
namespace PelleNex
{
    internal enum ReportType
    {
        None,
        Input,
        Output,
        Feature
    }
}
