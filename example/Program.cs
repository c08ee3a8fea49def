// The library's start for a person: dotnet run --project example -- METHOD ARG...
// Calls Alnoviopay's public METHOD with ARG... converted to its parameter types and prints what it returns.
using System;
using System.Linq;
using Mypay;

var method = typeof(Alnoviopay).GetMethod(args[0]);
// Arguments are taken in order from args[1]; ChangeType throws if one doesn't convert.
var values = method.GetParameters().Select((p, i) => Convert.ChangeType(args[i + 1], p.ParameterType)).ToArray();
Console.WriteLine(method.Invoke(new Alnoviopay(), values));
