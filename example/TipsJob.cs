using System;

static partial class Program {
    static void Tips(string[] args) => throw new NotImplementedException();
}
