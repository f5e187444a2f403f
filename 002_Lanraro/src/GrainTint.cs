/*
 * Compiles a small HLSL pixel shader once, when the type is first used, and wraps it as a WPF
 * effect that recolours its input with one tint. Each instance clones the shared frozen shader.
 * Five dependency properties feed the shader its sampler and its constant registers c0 to c3. The
 * shader reduces each pixel to a coverage value, taken either from the pixel's brightest channel
 * or from its distance to a backdrop colour, and outputs the tint premultiplied by that value.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Lanraro
{
public sealed class GrainTint : ShaderEffect
{
        /// <summary>
        /// Compile runs the first time the type is used. If it throws, the IOException surfaces as
        /// a TypeInitializationException, and no GrainTint can then be created.
        /// </summary>
        private static readonly PixelShader shader = Compile();

        [DllImport(@"d3dcompiler_47.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int D3DCompile([In] byte[] source, nuint length, string sourceName, IntPtr defines, IntPtr include, [MarshalAs(UnmanagedType.LPStr)] string entry, [MarshalAs(UnmanagedType.LPStr)] string target, uint flags, uint effectFlags, out Blob code, out Blob errors);

        /// <summary>
        /// COM interop maps these methods to vtable slots in the order they are declared, so the
        /// two must stay in this order.
        /// </summary>
        [ComImport, System.Runtime.InteropServices.Guid("8BA5FB08-5195-40E2-AC58-0D989C3A0102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface Blob
        {
            [PreserveSig] IntPtr GetBufferPointer();
            [PreserveSig] nuint GetBufferSize();
        }

        private static PixelShader Compile()
        {
                // lum is the largest channel. With HighContrast 1 the exponent drops from 1 to
                // 0.45, so a lum of 0.25 becomes about 0.54. distance is the largest per-channel
                // gap to the backdrop; smoothstep maps it to 0 at or below 0.035 and to 1 at or
                // above 0.48. KeyBackground blends these two values, and alpha is at most 0.95 of
                // the source alpha.
                var source = System.Text.Encoding.ASCII.GetBytes("sampler2D image:register(s0);float4 tint:register(c0);float4 contrast:register(c1);float4 backdrop:register(c2);float4 key:register(c3);float4 main(float2 uv:TEXCOORD):COLOR{float4 c=tex2D(image,uv);float lum=max(max(c.r,c.g),c.b);float distance=max(max(abs(c.r-backdrop.r),abs(c.g-backdrop.g)),abs(c.b-backdrop.b));float grain=lerp(pow(lum,lerp(1,0.45,contrast.x)),smoothstep(0.035,0.48,distance),key.x);float alpha=grain*c.a*0.95;return float4(tint.rgb*alpha,alpha);}");
                // A negative HRESULT means compilation failed. The shader is compiled to the
                // ps_2_0 profile, with main as the entry point.
                int result = D3DCompile(source, (nuint)source.Length, null, IntPtr.Zero, IntPtr.Zero, "main", "ps_2_0", 0, 0, out Blob code, out Blob errors);
                try
                {
                        if (result < 0 || code == null)
                        {
                                throw new IOException("Profile shader could not initialize.");
                        }

                        // The bytecode is copied into a managed array because both blobs are
                        // released in the finally block, which runs even after the return below.
                        byte[] compiled = new byte[(int)code.GetBufferSize().ToUInt64()];
                        Marshal.Copy(code.GetBufferPointer(), compiled, 0, compiled.Length);
                        var pixelShader = new PixelShader();
                        using (var bytes = new MemoryStream(compiled))
                        {
                                pixelShader.SetStreamSource(bytes);
                                pixelShader.Freeze();
                                return pixelShader;
                        }
                }
                finally
                {
                        if (code != null)
                        {
                                Marshal.FinalReleaseComObject(code);
                        }
                        if (errors != null)
                        {
                                Marshal.FinalReleaseComObject(errors);
                        }
                }
        }
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(nameof(Input), typeof(GrainTint), 0);
        /// <summary>
        /// Each callback index matches the register the shader declares: tint c0, contrast c1,
        /// backdrop c2, key c3. The shader reads only the x component of the two double-valued
        /// registers.
        /// </summary>
        public static readonly DependencyProperty TintProperty = DependencyProperty.Register(nameof(Tint), typeof(Color), typeof(GrainTint), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty HighContrastProperty = DependencyProperty.Register(nameof(HighContrast), typeof(double), typeof(GrainTint), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty BackdropProperty = DependencyProperty.Register(nameof(Backdrop), typeof(Color), typeof(GrainTint), new UIPropertyMetadata(Colors.Black, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty KeyBackgroundProperty = DependencyProperty.Register(nameof(KeyBackground), typeof(double), typeof(GrainTint), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));
        public Brush? Input { get => (Brush?)GetValue(InputProperty); set => SetValue(InputProperty, value); }
        public Color Tint { get => (Color)GetValue(TintProperty); set => SetValue(TintProperty, value); }
        public double HighContrast { get => (double)GetValue(HighContrastProperty); set => SetValue(HighContrastProperty, value); }
        public Color Backdrop { get => (Color)GetValue(BackdropProperty); set => SetValue(BackdropProperty, value); }
        public double KeyBackground { get => (double)GetValue(KeyBackgroundProperty); set => SetValue(KeyBackgroundProperty, value); }

        public GrainTint(Color tint)
        {
                var local = shader.Clone();
                local.Freeze();
                PixelShader = local;
                Tint = tint;
                // Register callbacks fire only when a value changes, so every property is pushed
                // once here. Otherwise default values such as a black Backdrop or a KeyBackground
                // of 0 would never reach the shader's registers.
                UpdateShaderValue(InputProperty);
                UpdateShaderValue(TintProperty);
                UpdateShaderValue(HighContrastProperty);
                UpdateShaderValue(BackdropProperty);
                UpdateShaderValue(KeyBackgroundProperty);
        }
}
}
