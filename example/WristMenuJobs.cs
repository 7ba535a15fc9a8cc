using System;

static partial class Program {
    static void WristButtons(string[] args) => throw new NotImplementedException();
    static void WristMenu(string[] args) => throw new NotImplementedException();
}
