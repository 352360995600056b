using UnityEngine;

// Deactivates its GameObject on Awake unless a random roll passes the activation Probability.
// Components with Group == 0 roll independently. Components sharing a non-zero Group under the
// same root share ONE roll, resolved lazily on the first grouped Awake, and each one stays active
// only if that roll falls in [SelectionStart, SelectionStart + Probability].
// `rollResolved` is [NonSerialized], so reactivating the GameObject does NOT re-roll.
public class ComponentActivateRandomRuntime : MonoBehaviour
{
    public float Probability;

    public int Group;

    public float SelectionStart;

    [System.NonSerialized]
    private bool rollResolved;

    [System.NonSerialized]
    private float sharedRoll;

    private void Awake()
    {
        // Probability of 1 or more always keeps the object and returns before any roll, but
        // siblings can still assign this component a group roll.
        if( Probability >= 1f ) return;

        bool keep;
        if( Group != 0 )
        {
            // The first grouped Awake under a root rolls for every unresolved grouped component,
            // so later Awakes reuse the stored roll.
            if( !rollResolved ) ResolveGroupRollsForRoot();
            // Both bounds are inclusive. For example, SelectionStart 0.25 and Probability 0.5 keep
            // rolls from 0.25 to 0.75.
            keep = sharedRoll >= SelectionStart && sharedRoll <= SelectionStart + Probability;
        }
        else
        {
            keep = Random.value <= Probability;
        }

        if( !keep ) gameObject.SetActive( false );
    }

    // Resolve every still-unrolled group-roll component under the same root. Every sibling with a
    // given Group id receives the SAME uniform(0,1) sample.
    private void ResolveGroupRollsForRoot()
    {
        // Inactive objects are included so components whose Awake has not run yet receive the same
        // roll.
        var siblings = transform.root.GetComponentsInChildren<ComponentActivateRandomRuntime>( true );

        var shared = new System.Collections.Generic.Dictionary<int, float>();
        for( int index = 0; index < siblings.Length; index++ )
        {
            var sibling = siblings[index];
            // Resolved components keep their roll. The dictionary is new per call, so a later call
            // draws fresh rolls.
            if( sibling.Group == 0 || sibling.rollResolved ) continue;

            if( !shared.TryGetValue( sibling.Group, out float roll ) )
            {
                roll = Random.value;
                shared[sibling.Group] = roll;
            }

            sibling.sharedRoll = roll;
            sibling.rollResolved = true;
        }
    }
}
