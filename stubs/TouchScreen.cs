// Stand-in for the phone's touch screen: hands the left mouse button to the touch panel as one finger,
// so that MonoGame's own gesture code makes the Tap and DoubleTap that the game reads.
namespace PaperAeroplane
{
    using System.Reflection;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Input.Touch;

    public class TouchScreen : GameComponent
    {
        // MonoGame keeps this entry internal: static TouchPanel.AddEvent(int id, TouchLocationState state, Vector2 position)
        static readonly MethodInfo addEvent = typeof(TouchPanel).GetMethod("AddEvent", BindingFlags.Static | BindingFlags.NonPublic,
            null, new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2) }, null);

        bool isDown;
        Vector2 last;

        public TouchScreen(Game game)
            : base(game)
        {
        }

        public override void Update(GameTime gameTime)
        {
            MouseState ms = Mouse.GetState();
            Vector2 position = new Vector2(ms.X, ms.Y);
            bool pressed = ms.LeftButton == ButtonState.Pressed;

            if (pressed && !isDown)
            {
                AddEvent(TouchLocationState.Pressed, position);
            }
            else if (pressed && position != last)
            {
                AddEvent(TouchLocationState.Moved, position);
            }
            else if (!pressed && isDown)
            {
                AddEvent(TouchLocationState.Released, position);
            }

            isDown = pressed;
            last = position;
        }

        static void AddEvent(TouchLocationState state, Vector2 position)
        {
            addEvent.Invoke(null, new object[] { 0, state, position });
        }
    }
}
