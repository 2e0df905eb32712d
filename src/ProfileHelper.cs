/*
 * Wraps XAML initialization and WPF layout passes in timing and trace scopes.
 * InitializeXamlComponent keeps a static nesting depth, so only the outermost call creates a
 * top-level HpcHelperNET, and the matching outermost exit disposes it even when fn throws. Profile
 * calls the delegate directly when ScopedTraceNET reports tracing off. Otherwise it runs the
 * delegate inside an HpcHelperNET and one or three nested trace scopes, depending on
 * DebugUtil.TRACING_LEVEL.
 */
using BelsaTra.Utils;
using System;
using System.Windows;
using BelsaTra.BaseServices.DebugUtils;

namespace BelsaTra.GarmeRix
{
	public static class ProfileHelper
	{
		static int nestingDepth = 0;
		static HpcHelperNET topLevelInitializeXamlComponent = null;

		public static void InitializeXamlComponent(Type type, Action fn) {
			if (nestingDepth == 0) {
				topLevelInitializeXamlComponent = new HpcHelperNET("InitializeXamlComponent_TOP_LEVEL");
			}
			// The depth is raised before fn runs, so nested calls made from fn see a nonzero depth
			// and share the outer timer.
			nestingDepth++;
			try {
				using (new ScopedTraceNET($"{type.Name}.InitializeXamlComponent")) {
					fn();
				}
			}
			finally {
				nestingDepth--;
				if (nestingDepth == 0) {
					topLevelInitializeXamlComponent.Dispose();
					topLevelInitializeXamlComponent = null;
				}
			}
		}

		public static void Profile(
			string contextName,
			FrameworkElement elem,
			Action action,
			Size? size = null
			) =>
			Profile<int>(
				contextName,
				elem,
				() => {
					// The Action overload reuses Profile<T> by returning a throwaway 0.
					action();
					return 0;
				},
				size
			)
		;

		public static T Profile<T>(
			string contextName,
			FrameworkElement elem,
			Func<T> func,
			Size? size = null
			) {
			string fullContext = $"{contextName} {elem.GetType().Name}/{elem.Name}";
			string fullContextWithSize = $"{fullContext} {size}";
			DebugHook(true, fullContext);
			if (!ScopedTraceNET.IsEnabled()) {
				return func();
			}
			try {
				if (DebugUtil.TRACING_LEVEL == 0) {
					using (new HpcHelperNET(fullContext))
					using (new ScopedTraceNETSafe(fullContext, elem)) {
						return func();
					}
				}
				// At a nonzero level, the scopes nest from the bare pass name to the element label
				// and then to the label with size. For example, MeasureOverride is followed by
				// MeasureOverride GridEx/root and then by that label with the size appended.
				using (new HpcHelperNET(fullContext))
				using (new ScopedTraceNETSafe(contextName, elem))
				using (new ScopedTraceNETSafe(fullContext, elem))
				using (new ScopedTraceNETSafe(fullContextWithSize, elem)) {
					return func();
				}
			}
			finally {
				DebugHook(false, fullContext);
			}
		}

		private static void DebugHook(bool before, string fullContext) {
			if (fullContext == "MeasureOverride PlaylistPanel/playlistPanel") {
			}
		}
	}
}
