/*
 * Three lint severities, from informational through warning up to error.
 */
using Lanrafen.Trek.Core.Project;

namespace Lanrafen.Trek.Core.Providers;

public enum LintSeverity { Info, Warning, Error }
