// The test project checks internal rules (entitlement guard, QA-only scopes) directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OutPOSt.Tests")]
