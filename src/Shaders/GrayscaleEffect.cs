/*
 * Wraps a compiled pixel shader as a WPF effect, binding the Input brush to sampler register 0 and
 * Strength to constant register 0, so setting either property passes its value to the shader.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace obleTor.Shaders
{
    public class GrayscaleEffect : ShaderEffect
    {
        public GrayscaleEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = new Uri("/obleTor;component/Shaders/GrayscaleEffect.ps", UriKind.Relative);
            this.PixelShader = pixelShader;

            // Pushes the default values to the shader right away, because the registered callbacks
            // only run when a value changes later.
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(StrengthProperty);
        }

        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(GrayscaleEffect), 0);

        public System.Windows.Media.Brush Input
        {
            get { return (System.Windows.Media.Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        /// <summary>
        /// Strength defaults to 0.0, and each change is copied into shader constant register 0
        /// through PixelShaderConstantCallback.
        /// </summary>
        public static readonly DependencyProperty StrengthProperty =
            DependencyProperty.Register("Strength", typeof(double), typeof(GrayscaleEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public double Strength
        {
            get { return (double)GetValue(StrengthProperty); }
            set { SetValue(StrengthProperty, value); }
        }
    }
}
