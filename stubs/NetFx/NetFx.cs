// 대체 구현(stand-in): net48에 없는 .NET 8 멤버 — MathF.Round, 배열 범위(arr[a..b])용 RuntimeHelpers.GetSubArray,
// Application.SetDefaultFont(C# 14 정적 확장). 호출되는 멤버만 둡니다.
using System.Reflection;

namespace System
{
    internal static class MathF
    {
        public static float Round(float x) => (float)Math.Round(x);
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var dest = new T[length];
            Array.Copy(array, offset, dest, 0, length);
            return dest;
        }

        // 이 클래스가 mscorlib의 RuntimeHelpers를 가리므로, 컴파일러가 배열 상수 초기화에 쓰는 멤버는 원본으로 넘김.
        private static Action<Array, RuntimeFieldHandle>? s_initializeArray;
        public static void InitializeArray(Array array, RuntimeFieldHandle fldHandle)
            => (s_initializeArray ??= (Action<Array, RuntimeFieldHandle>)Delegate.CreateDelegate(typeof(Action<Array, RuntimeFieldHandle>),
                typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetMethod(nameof(InitializeArray))!))(array, fldHandle);
    }
}

namespace System.Windows.Forms
{
    internal static class ApplicationDefaultFont
    {
        extension(Application)
        {
            /// <summary>폼이 시작할 때 쓰는 기본 글꼴 지정 — .NET Framework는 Control.defaultFont, Mono는 테마의 default_font.
            /// 런타임에 그런 자리가 없으면 예외(Program이 잡아 시스템 기본 글꼴로 진행).</summary>
            public static void SetDefaultFont(Drawing.Font font)
            {
                const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var asm = typeof(Control).Assembly;
                var netfx = typeof(Control).GetField("defaultFont", Any);
                if (netfx != null) { netfx.SetValue(null, font); return; }
                var theme = asm.GetType("System.Windows.Forms.ThemeEngine")?.GetProperty("Current", Any)?.GetValue(null);
                var mono = asm.GetType("System.Windows.Forms.Theme")?.GetField("default_font", Any);
                if (theme == null || mono == null) throw new NotSupportedException("이 런타임은 기본 글꼴 변경을 지원하지 않습니다.");
                mono.SetValue(theme, font);
            }
        }
    }
}
