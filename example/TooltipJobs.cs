using System;

static partial class Program {
    static void Tooltip(string[] args) => throw new NotImplementedException();
    static void TooltipBox(string[] args) => throw new NotImplementedException();
    static void Hints(string[] args) => throw new NotImplementedException();
    static void IotCell(string[] args) => throw new NotImplementedException();
}
