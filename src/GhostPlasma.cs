/*
 * Draws a brief energy beam as seven line renderers under one parent object: a tapered core, two
 * wobbling arcs and four short sparks. Launch records the beam's start, direction, length and the
 * pod's side and up axes, then draws the first frame. Tick must then be called every frame; it
 * redraws each line from the time since launch, and after 0.135 seconds, or when told to stop, it
 * hides the whole object.
 */
using UnityEngine;

namespace PrilaRex;

internal sealed class GhostPlasma : System.IDisposable
{
    /// <summary>
    /// Seconds the beam stays visible after a launch; Tick divides elapsed time by it to get an age
    /// running from 0 to 1.
    /// </summary>
    private const float Lifetime = 0.135f;
    private readonly GameObject root;
    private readonly LineRenderer[] lines = new LineRenderer[ 7 ];
    private Vector3 start;
    private Vector3 direction;
    private Vector3 side;
    private Vector3 up;
    private float born;
    private float phase;
    private float length;
    private float span;
    private readonly Vector3[] arc = new Vector3[ 11 ];
    private bool visible;
    internal GhostPlasma( Transform frame, LineRenderer source )
    {
        root = new GameObject( "Ghost plasma" );
        root.transform.SetParent( frame, false );
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        AnimationCurve taper = new AnimationCurve(
            new Keyframe( 0, 0 ), new Keyframe( .28F, .85F ),
            new Keyframe( .65F, 1 ), new Keyframe( 1, 0 )
        );
        for ( int i = 0; i < lines.Length; i++ )
        {
            // Index 0 is the core with seven points, indices 1 and 2 are arcs sized to the arc
            // buffer, and 3 to 6 are three-point sparks; Tick writes exactly these counts.
            GameObject node = new GameObject( i == 0 ? "Plasma core" : i < 3 ? "Electric arc" : "Energy spark" );
            node.transform.SetParent( root.transform, false );
            node.layer = source.gameObject.layer;
            LineRenderer line = lines[ i ] = node.AddComponent<LineRenderer>();
            // Positions are world coordinates, so the parent transform does not move the drawn
            // beam.
            line.useWorldSpace = true;
            line.sharedMaterial = source.sharedMaterial;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.textureMode = LineTextureMode.Stretch;
            line.widthCurve = taper;
            line.positionCount = i == 0 ? 7 : i < 3 ? arc.Length : 3;
            line.numCornerVertices = 1;
            line.startColor = new Color( .04F, .18F, 1 );
            line.endColor = new Color( .18F, .40F, 1 );
            block.SetColor( "_Color", i == 0 ? new Color( .34F, .8F, 10 ) : new Color( .08F, .38F, 10 ) );
            line.SetPropertyBlock( block );
        }
    }
    internal void Launch( Vector3 tip, Vector3 end, Transform pod )
    {
        start = tip;
        length = Vector3.Distance( tip, end );
        direction = ( end - tip ).normalized;
        side = pod.right;
        up = pod.up;
        // Body length of the moving beam segment, capped at 1.25 and otherwise 42% of the
        // distance; for a distance of 2 it is 0.84.
        span = Mathf.Min( 1.25F, length * .42F );
        phase += 2.4F;
        born = Time.time;
        // Beams of length 0.08 or less are never shown, and Tick then returns at once.
        visible = length > .08F;
        root.SetActive( visible );
        Tick( true );
    }
    internal void Tick( bool enabled )
    {
        if ( !visible )
        {
            return;
        }
        float age = ( Time.time - born ) / Lifetime;
        if ( !enabled || age >= 1 )
        {
            root.SetActive( false );
            visible = false;
            return;
        }
        // The segment's far end eases out from the larger of the span and two thirds of the length
        // toward the full length; with length 2 and span 0.84 it starts at 1.34 and reaches 1.835
        // at half the lifetime.
        float reach = Mathf.Lerp( Mathf.Max( span, length * .67F ), length, 1 - ( 1 - age ) * ( 1 - age ) );
        Vector3 tip = start + direction * ( reach - span );
        Vector3 body = direction * span;
        // Width shrinks with the square of age, and spans below one third thin it further.
        float fade = ( 1 - age * age ) * Mathf.Min( 1, span * 3 );
        lines[ 0 ].widthMultiplier = .078F * fade;
        for ( int i = 0; i < 7; i++ )
        {
            lines[ 0 ].SetPosition( i, tip + ( .34F + .11F * i ) * body );
        }
        // Arc jitter changes in six discrete steps per lifetime rather than continuously.
        float step = Mathf.Floor( age * 6 );
        for ( int a = 1; a <= 2; a++ )
        {
            float arcStart = phase + a * 2.86F + age * 2;
            for ( int i = 0; i < arc.Length; i++ )
            {
                float blend = i / ( float ) ( arc.Length - 1 );
                float shake = Mathf.Sin( i * 12.97F + a * 7 + phase + step * 4 );
                float angle = arcStart + blend * 2 + .66F * shake;
                // The sine of blend times pi makes the radius zero at both ends, so each arc
                // starts and ends on the beam axis.
                float radius = fade * ( .094F + .046F * Mathf.Sin( i * 8.9F + arcStart + step ) ) * Mathf.Sin( blend * Mathf.PI );
                arc[ i ] = tip + body * blend + ( side * Mathf.Cos( angle ) + up * Mathf.Sin( angle ) ) * radius;
            }
            lines[ a ].widthMultiplier = .019F * fade;
            lines[ a ].SetPositions( arc );
        }
        for ( int i = 3; i < lines.Length; i++ )
        {
            float angle = phase + i * 1.71F;
            Vector3 swirl = side * Mathf.Cos( angle ) + up * Mathf.Sin( angle );
            // Sparks sit at 0.92, 0.76, 0.60 and 0.44 of the body, trail back along it, and spread
            // farther outward as age grows.
            Vector3 sparkTip = tip + body * ( .92F - .16F * ( i - 3 ) );
            float sparkSpread = ( .044F + age * .16F ) * Mathf.Min( 1, span * 3 );
            lines[ i ].widthMultiplier = .022F * fade;
            lines[ i ].SetPosition( 0, sparkTip + swirl * sparkSpread );
            lines[ i ].SetPosition( 1, sparkTip - .074F * body + swirl * ( sparkSpread + .032F * fade ) );
            lines[ i ].SetPosition( 2, sparkTip - .15F * body + swirl * ( sparkSpread + .046F * fade ) );
        }
    }
    public void Dispose()
    {
        if ( root )
        {
            UnityEngine.Object.Destroy( root );
        }
    }
}
