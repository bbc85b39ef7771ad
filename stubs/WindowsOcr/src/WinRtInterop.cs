// 代役: WinRT の基本の型（Windows.Foundation.Rect / IAsyncOperation、Windows.Storage.Streams.IBuffer）と、
// .NET から WinRT を使うための拡張（System.Runtime.WindowsRuntime の GetAwaiter / AsBuffer）。アプリが呼ぶものだけ。
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Rect(double x, double y, double width, double height)
    {
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
        public double Width { get; set; } = width;
        public double Height { get; set; } = height;
    }

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    internal sealed class TaskOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public Task<TResult> AsTask() => task;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    internal sealed class ArrayBuffer(byte[] data) : IBuffer
    {
        public byte[] Data { get; } = data;
        public uint Capacity => (uint)Data.Length;
        /// <summary>
        /// Length may be set above Capacity here, whereas a buffer from the real AsBuffer throws on
        /// that.
        /// </summary>
        public uint Length { get; set; } = (uint)data.Length;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}
