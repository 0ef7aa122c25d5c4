// SKELETON (issue 7)
using System;
using System.Windows;
namespace PelviMex.UI
{
    public static class ThemeResources
    {
        public static ResourceDictionary CreateThemeDictionary() { throw new NotImplementedException(); }
    }
}
